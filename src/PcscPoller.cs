using System;
using System.Linq;
using System.Threading;

namespace WeldeNix
{
    /// <summary>
    /// Watches the smart card readers on a background thread and raises StatusChangeEventHandler,
    /// never on the caller's thread, when a card or a reader comes or goes.
    /// </summary>
    public class PcscPoller
    {
        private const int Success = (int) PcscProvider.SCardReturnCode.SCARD_S_SUCCESS;
        private const int InfiniteTimeout = -1;
        private const int RetryDelay = 1000;

        private readonly object _lock = new object();
        private bool _isPaused;
        private bool _isChangePending;
        private Thread _thread;
        private string[] _readers; // from the last listing, null before the first one

        public event Action StatusChangeEventHandler;

        /// <summary>
        /// Starts the polling thread. Later calls do nothing.
        /// </summary>
        public void Poll()
        {
            if (_thread == null)
            {
                _thread = new Thread(Run) { IsBackground = true, Name = "PcscPoller" };
                _thread.Start();
            }
        }

        /// <summary>
        /// While paused, a change is only remembered.
        /// </summary>
        public void Pause()
        {
            lock (_lock)
            {
                _isPaused = true;
            }
        }

        /// <summary>
        /// Raises the event once, on a pool thread, if a change came while paused.
        /// </summary>
        public void Resume()
        {
            bool raise;
            lock (_lock)
            {
                _isPaused = false;
                raise = _isChangePending;
                _isChangePending = false;
            }
            if (raise)
                ThreadPool.QueueUserWorkItem(state => StatusChangeEventHandler?.Invoke());
        }

        private void NotifyChange()
        {
            bool raise;
            lock (_lock)
            {
                raise = !_isPaused;
                _isChangePending |= _isPaused;
            }
            if (raise)
                StatusChangeEventHandler?.Invoke();
        }

        /// <summary>
        /// Never returns. After an error the context is released and established again a second later.
        /// </summary>
        private void Run()
        {
            NotifyChange();
            while (true)
            {
                PcscContext context = new PcscContext();
                try
                {
                    context.Establish();
                    Watch(context);
                    context.Release();
                }
                catch (Exception)
                {
                    // Establish failed, the service is not running.
                }

                Thread.Sleep(RetryDelay);
            }
        }

        /// <summary>
        /// Returns when a PC/SC call fails.
        /// </summary>
        private void Watch(PcscContext context)
        {
            string[] previousReaders = _readers;
            PcscProvider.SCARD_READERSTATE[] states;
            if (!TryGetReaderStates(context, out states))
                return;

            // Readers added or removed while no context was held show no CHANGED bit.
            if (previousReaders != null && !previousReaders.SequenceEqual(_readers))
                NotifyChange();

            while (context.GetStatusChange(InfiniteTimeout, states) == Success)
            {
                if (CopyEventStates(states))
                    NotifyChange();

                // The last entry is the PnP reader, so the reader list changed.
                if ((states[states.Length - 1].dwEventState & PcscProvider.SCARD_STATE_CHANGED) != 0 &&
                    !TryGetReaderStates(context, out states))
                    return;
            }
        }

        /// <summary>
        /// Lists the readers and learns their current states, with the PnP reader last.
        /// </summary>
        private bool TryGetReaderStates(PcscContext context, out PcscProvider.SCARD_READERSTATE[] states)
        {
            states = null;
            string buffer = string.Empty;
            int size = 0;
            int result = context.ListReaders(null, ref size);
            if (result == Success)
            {
                buffer = new string('\0', size);
                result = context.ListReaders(buffer, ref size);
            }

            if (result != Success && result != (int) PcscProvider.SCardReturnCode.SCARD_E_NO_READERS_AVAILABLE)
                return false;

            string[] readers = buffer.Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
            _readers = readers;
            states = new PcscProvider.SCARD_READERSTATE[readers.Length + 1];
            for (int i = 0; i < states.Length; i++)
            {
                states[i].szReader = i < readers.Length ? readers[i] : PcscProvider.PnpNotificationReader;
                states[i].dwCurrentState = PcscProvider.SCARD_STATE_UNAWARE;
                states[i].rgbAtr = new byte[36];
            }

            // A timeout only means that nothing was reported, for example when there are no readers.
            result = context.GetStatusChange(0, states);
            if (result == (int) PcscProvider.SCardReturnCode.SCARD_E_TIMEOUT)
                return true;
            if (result != Success)
                return false;

            CopyEventStates(states);
            return true;
        }

        /// <summary>
        /// Returns true if a card came or went in a reader, or if the PnP reader, which is last, had
        /// the CHANGED bit. A card only taken into use or released changes nothing.
        /// </summary>
        private static bool CopyEventStates(PcscProvider.SCARD_READERSTATE[] states)
        {
            const int presence = PcscProvider.SCARD_STATE_PRESENT | PcscProvider.SCARD_STATE_EMPTY;
            bool changed = false;
            for (int i = 0; i < states.Length; i++)
            {
                if (i < states.Length - 1
                        ? ((states[i].dwEventState ^ states[i].dwCurrentState) & presence) != 0
                        : (states[i].dwEventState & PcscProvider.SCARD_STATE_CHANGED) != 0)
                    changed = true;
                states[i].dwCurrentState = states[i].dwEventState;
            }

            return changed;
        }
    }
}
