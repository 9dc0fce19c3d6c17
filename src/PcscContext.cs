/*
 * Wraps a PC/SC context handle. Establish gets the handle from PcscProvider, and GetStatusChange,
 * ListReaders and Cancel pass it to the matching provider calls. Release frees the handle and sets
 * it back to zero. The finalizer also calls Release, so a context that is never released is freed
 * when the object is collected. PcscException turns a provider return code into its message.
 */
using System;

namespace WeldeNix
{
	internal class PcscContext
	{
		private IntPtr _context;

		public PcscContext()
		{
			_context = IntPtr.Zero;
		}

		~PcscContext()
		{
			Release();
		}

		public IntPtr Handle
		{
			get { return _context; }
			set { _context = value; }
		}

		public void Establish()
		{
			_context = new IntPtr(0);
			int lRet = PcscProvider.SCardEstablishContext(0, 0, 0, ref _context);
			if (lRet != (int) PcscProvider.SCardReturnCode.SCARD_S_SUCCESS)
			{
				throw new Exception("Unable to establish context", new Exception(PcscProvider.GetScardErrMsg(lRet)));
			}
		}

		public void Release()
		{
			PcscProvider.SCardReleaseContext(_context);
			_context = IntPtr.Zero;
		}

		public int GetStatusChange(int timeout, PcscProvider.SCARD_READERSTATE[] readerStates)
		{
			// The array length is passed as the reader count, so all the given states go to one
			// call.
			return PcscProvider.SCardGetStatusChange(_context, timeout, readerStates, readerStates.Length);
		}

		public void Cancel()
		{
			// The handle is zero before Establish and after Release, so in that state there is
			// nothing to cancel.
			if (_context == IntPtr.Zero)
				return;

			int lRet = PcscProvider.SCardCancel(_context);
			if (lRet != (int) PcscProvider.SCardReturnCode.SCARD_S_SUCCESS)
			{
				throw new PcscException(lRet);
			}
		}

		public int ListReaders(string readerList, ref int size)
		{
			return PcscProvider.SCardListReaders(_context, null, readerList, ref size);
		}
	}

    public class PcscException : Exception
    {
        int _errorCode;
        string _message;

        public int ErrorCode { get { return _errorCode; } }
        public override string Message { get { return _message; } }

        public PcscException(int errorCode)
        {
            _errorCode = errorCode;
            // The message is looked up from the code here; the string constructor leaves ErrorCode
            // at zero.
            _message = PcscProvider.GetScardErrMsg(errorCode);
        }

        public PcscException(string message)
        {
            _message = message;
        }
    }
}
