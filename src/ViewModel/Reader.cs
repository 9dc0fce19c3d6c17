/*
 * Holds a reader's name as a plain settable value without change notification.
 */
namespace WeldeNix.ViewModel
{
    public class Reader
    {
        public string Name { get; set; }
    }
}
