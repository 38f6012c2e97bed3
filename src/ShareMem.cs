using System;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;

namespace ShareMem
{
    public class ShareMem /* NOTES : Read And Write Share Memory. */
    {
        //------------------------------------------------------------------------
        // Define The Windows API Function.
        //------------------------------------------------------------------------
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int Msg, int wParam, IntPtr lParam);
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr CreateFileMapping(int hFile, IntPtr lpAttributes, uint flProtect, uint dwMaxSizeHi, uint dwMaxSizeLow, string lpName);
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr OpenFileMapping(int dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle, string lpName);
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr MapViewOfFile(IntPtr hFileMapping, uint dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, uint dwNumberOfBytesToMap);
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool UnmapViewOfFile(IntPtr pvBaseAddress);
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
        public static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32")]
        public static extern int GetLastError();

        //------------------------------------------------------------------------
        // Define Variables.
        //------------------------------------------------------------------------
        private IntPtr hnd_sharmem;
        private IntPtr hnd_viewsharemem;
        private IntPtr hnd_writeptr;
        private IntPtr hnd_startptr;
        private bool blnAlreadyExist = false;
        private bool blnRead = false;
        private Int64 lngMaxSize = 0;
        private const int intHandleLength = 50;
        private const int intDefaultMaxSize = 8 * 1024 * 1024;
        private int intWriteLen = 0;
        private Int32 intWriteCount = 0;
        private Semaphore objSemaphore;
        private Semaphore objSemaphoreLen;
        private Semaphore objBufferMutex;

        /// <summary>
        /// Memory Mapping Constructor Function.
        /// </summary>
        public ShareMem()
        {
            hnd_sharmem = IntPtr.Zero;
            hnd_viewsharemem = IntPtr.Zero;
            hnd_writeptr = IntPtr.Zero;
            hnd_startptr = IntPtr.Zero;
        }

        /// <summary>
        /// Memory Mapping Init Function.
        /// </summary>
        /// <param name="strName">Memory Mapping Name.</param>
        /// <param name="lngSize">Memory Mapping Size.</param>
        /// <returns>
        /// 0: Success.
        /// 1: Name Is Empty.
        /// 2: Failed To Create.
        /// 3: Failed To Map The View.
        /// </returns>
        public int Init(string strName, Int64 lngSize)
        {
            if (lngSize <= 0 || lngSize > intDefaultMaxSize)
            {
                lngSize = intDefaultMaxSize;
            }
            lngMaxSize = lngSize;
            if (strName.Length > 0)
            {
                // A handle of -1 backs the mapping with the system paging file rather than a disk
                // file, and 0x04 requests read/write pages. The size is capped at 8 MB above, so
                // the low 32 bits carry it all.
                hnd_sharmem = CreateFileMapping(-1, IntPtr.Zero, 0x04, 0, (uint)lngSize, strName);
                // 183 is ERROR_ALREADY_EXISTS. Another process created this name first, so the
                // existing mapping is opened with read and write access (0x0006), the handle from
                // CreateFileMapping is closed, and the header is kept.
                if (GetLastError() == 183)
                {
                    blnAlreadyExist = true;
                    IntPtr hnd_created = hnd_sharmem;
                    hnd_sharmem = OpenFileMapping(0x0006, false, strName);
                    CloseHandle(hnd_created);
                }
                if (hnd_sharmem == IntPtr.Zero)
                {
                    blnAlreadyExist = false;
                    blnRead = false;
                    return 2;
                } //End If
                // The flag is taken from CreateFileMapping's last error; OpenFileMapping need not
                // keep 183, so a region found there stays joined.
                if (blnAlreadyExist || GetLastError() == 183)
                    blnAlreadyExist = true;
                else
                    blnAlreadyExist = false;
                hnd_viewsharemem = MapViewOfFile(hnd_sharmem, 0x0002 | 0x0004, 0, 0, (uint)lngSize);
                hnd_writeptr = hnd_viewsharemem;
                hnd_startptr = hnd_viewsharemem + intHandleLength;
                if (hnd_viewsharemem == IntPtr.Zero)
                {
                    blnRead = false;
                    CloseHandle(hnd_sharmem);
                    return 3;
                }
                blnRead = true;
                SetSemaphore();
                if (!blnAlreadyExist)
                {
                    // Only the creator resets the header to "0~0". A process joining an existing
                    // region must not wipe what others have written.
                    WriteLengthAndCount(0, 0);
                }
                return 0;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Memory Mapping CloseView Function.
        /// </summary>
        public void Close()
        {
            if (blnRead)
            {
                // Only a successful Init sets blnRead, so Close does nothing after a failed or
                // missing Init.
                UnmapViewOfFile(hnd_viewsharemem);
                CloseHandle(hnd_sharmem);
                objSemaphore.Close();
                objSemaphoreLen.Close();
                objBufferMutex.Close();
            }
        }

        /// <summary>
        /// Initialize sepamore
        /// </summary>
        /// <returns></returns>
        public bool SetSemaphore()
        {
            try
            {
                // Every process shares these named semaphores. The first caller creates them, and
                // later callers open the same ones so that locking spans processes.
                objSemaphore = Semaphore.OpenExisting(ShareMemCtlInfo.strShareMemAcessMutexName);
                objSemaphoreLen = Semaphore.OpenExisting(ShareMemCtlInfo.strShareMemControlMutexName);
                objBufferMutex = Semaphore.OpenExisting(ShareMemCtlInfo.strSharMemAvailBufferMutexName);
            }
            catch (Exception)
            {
                // objSemaphoreLen and objBufferMutex start with one free slot and act as locks.
                // objSemaphore is created with no free slot.
                objSemaphore = new Semaphore(0, 1, ShareMemCtlInfo.strShareMemAcessMutexName);
                objSemaphoreLen = new Semaphore(1, 1, ShareMemCtlInfo.strShareMemControlMutexName);
                objBufferMutex = new Semaphore(1, 1, ShareMemCtlInfo.strSharMemAvailBufferMutexName);
            }
            return true;
        }

        /// <summary>
        /// The header is the first 50 bytes, holding "length~count" as UTF-16 text padded with zero
        /// bytes. For example, length 1200 and count 3 are stored as "1200~3" in 12 bytes. Returns
        /// 1 when no view is mapped and 2 when the region is smaller than the header. In both cases
        /// the cached length and count are left unchanged.
        /// </summary>
        public int ReadLengthAndCount()
        {
            byte[] bytTmp = new byte[intHandleLength];
            if (intHandleLength <= lngMaxSize)
            {
                if (blnRead)
                {
                    //Read Length And Count In The First 50 Bytes.
                    Marshal.Copy(hnd_viewsharemem, bytTmp, 0, intHandleLength);
                }
                else
                    return 1;
            }
            else
                return 2;
            string strBuff;
            string[] strSplitData;
            //word type
            strBuff = Encoding.Unicode.GetString(bytTmp).Trim(new char[] { '\0' });
            // A header of all zero bytes trims to an empty string. This split then leaves no
            // second element to parse.
            strSplitData = Regex.Split(strBuff, "~");
            intWriteLen = Convert.ToInt32(strSplitData[0]);
            intWriteCount = Convert.ToInt32(strSplitData[1]);
            return 0;
        }

        public int WriteLengthAndCount(int length, int count)
        {
            // Serializes header writes across processes, so a reader never sees two writers'
            // digits interleaved.
            objBufferMutex.WaitOne();
            if (intHandleLength > lngMaxSize)
            {
                objBufferMutex.Release();
                return 2;
            }

            // Only the new text is copied in, with no padding. A shorter string written over a
            // longer one keeps the old trailing bytes, and Clear zeroes the header first for this
            // reason.
            string strBuff = length + "~" + count;

            byte[] byt = Encoding.Unicode.GetBytes(strBuff);

            if (!blnRead)
            {
                objBufferMutex.Release();
                return 1;
            }
            else
            {
                Marshal.Copy(byt, 0, hnd_viewsharemem, byt.Length);
            }

            objBufferMutex.Release();

            return 0;
        }

        /// <summary>
        /// Read View By Memory Mapping.
        /// </summary>
        /// <param name="bytData">View Data.</param>
        /// <returns>
        /// 0: Success.
        /// 1: Operation Not Allowed.
        /// 2: Failed To Read.
        /// </returns>
        public int Read(ref byte[] bytData)
        {
            ReadLengthAndCount();

            // Rejects a stored length that is negative or would run past the end of the mapped
            // region.
            if (intWriteLen < 0 || (Int64)intWriteLen + intHandleLength > lngMaxSize)
                return 2;

            // The caller's buffer must hold the full written length.
            if (bytData != null && intWriteLen > bytData.Length)
                return 2;

            if (blnRead)
            {
                Marshal.Copy(hnd_startptr, bytData, 0, intWriteLen);
            }
            else
                return 1;

            return 0;
        }

        /// <summary>
        /// Write View By Memory Mapping.
        /// </summary>
        /// <param name="bytData">View Data.</param>
        /// <param name="lngSize">View Size.</param>
        /// <returns>
        /// 0: Success.
        /// 1: Operation Not Allowed.
        /// 2: Failed To Write.
        /// </returns>
        public int Write(byte[] bytData, int lngSize)
        {
            // Holding this lock from reading the length until the header is rewritten keeps
            // concurrent appenders from claiming the same offset.
            objSemaphoreLen.WaitOne();
            try
            {
                ReadLengthAndCount();
                // The whole append must fit after the header. For example, with length 100 and lngSize
                // 20 the data goes to offset 150 and needs 170 bytes of region.
                if (intWriteLen < 0 || lngSize < 0 || ((Int64)intWriteLen + lngSize + intHandleLength) > lngMaxSize)
                {
                    return 2;
                }
                if (!blnRead)
                {
                    return 1;
                }

                // Appends go directly after the data already written, which starts at byte 50.
                hnd_writeptr = hnd_viewsharemem + intWriteLen + intHandleLength;
                Marshal.Copy(bytData, 0, hnd_writeptr, lngSize);

                intWriteLen += lngSize;
                intWriteCount++;

                WriteLengthAndCount(intWriteLen, intWriteCount);
            }
            finally
            {
                // Released on every return and on an exception, so later writers never wait forever.
                objSemaphoreLen.Release();
            }

            return 0;
        }

        /// <summary>
        /// Get The Length Of Write View Memory.
        /// </summary>
        /// <returns></returns>
        public int GetLength()
        {
            ReadLengthAndCount();
            return intWriteLen;
        }

        public int Clear()
        {
            byte[] bytData = null;

            ReadLengthAndCount();

            if (intWriteLen < 0 || intHandleLength + (Int64)intWriteLen > lngMaxSize)
            {
                return 2;
            }

            if (!blnRead)
            {
                // With no mapped view there is nothing to clear, and this counts as success.
                return 0;
            }

            // A new byte array is all zeros, so copying it over the header and the used data
            // blanks both, and the header gets "0~0" in the same copy, so a reader never finds it
            // empty. Bytes beyond the written length are not touched.
            bytData = new byte[intHandleLength + intWriteLen];

            int intCounter = 0;
            while (intCounter < intHandleLength)
            {
                bytData[intCounter] = 0;
                intCounter++;
            }
            Encoding.Unicode.GetBytes("0~0").CopyTo(bytData, 0);

            Marshal.Copy(bytData, 0, hnd_viewsharemem, intHandleLength + intWriteLen);

            hnd_writeptr = hnd_viewsharemem;

            intWriteLen = 0;

            intWriteCount = 0;

            // Writes "0~0" once more, under the header lock.
            WriteLengthAndCount(0, 0);

            return 0;
        }
    }
}
