/*
 * xUnit tests for ShareMem. Nearly every test opens its own region name, so tests do not share
 * data. Two helpers turn ASCII strings into Write calls and Read results, and the tests assert on
 * the integer codes that ShareMem returns. Several tests open two instances on one name to check
 * what each sees of the other's writes, clears and closes. The error-path tests pin down which
 * code each failure returns.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ShareMem.Tests
{
    public class ShareMemTests
    {
        /// <summary>
        /// Passes the full encoded length and returns ShareMem's code unchanged, so callers can
        /// assert on it.
        /// </summary>
        private static int Write(ShareMem objShareMem, string strData)
        {
            byte[] bytData = Encoding.ASCII.GetBytes(strData);
            return objShareMem.Write(bytData, bytData.Length);
        }

        /// <summary>
        /// Sizes the buffer from GetLength so Read fills it exactly. A nonzero Read code fails the
        /// calling test here.
        /// </summary>
        private static string Read(ShareMem objShareMem)
        {
            byte[] bytData = new byte[objShareMem.GetLength()];
            Assert.Equal(0, objShareMem.Read(ref bytData));
            return Encoding.ASCII.GetString(bytData);
        }

        [Fact]
        public void InitCreatesAnEmptyRegion()
        {
            ShareMem objShareMem = new ShareMem();
            Assert.Equal(0, objShareMem.Init("ShareMemTests.Create", 1024));
            Assert.Equal(0, objShareMem.GetLength());
            objShareMem.Close();
        }

        [Fact]
        public void WriteAppendsAndReadReturnsAll()
        {
            ShareMem objShareMem = new ShareMem();
            objShareMem.Init("ShareMemTests.Write", 1024);
            Assert.Equal(0, Write(objShareMem, "one"));
            Assert.Equal(0, Write(objShareMem, "two"));
            // "one" and "two" are 3 bytes each, so the expected 6 shows that writes append rather
            // than overwrite.
            Assert.Equal(6, objShareMem.GetLength());
            Assert.Equal("onetwo", Read(objShareMem));
            objShareMem.Close();
        }

        [Fact]
        public void InitJoinsAnExistingRegion()
        {
            ShareMem objFirst = new ShareMem();
            ShareMem objSecond = new ShareMem();
            objFirst.Init("ShareMemTests.Join", 1024);
            Write(objFirst, "data");
            // A second Init with the same name and size must succeed and see the 4 bytes of "data"
            // already written.
            Assert.Equal(0, objSecond.Init("ShareMemTests.Join", 1024));
            Assert.Equal(4, objSecond.GetLength());
            Assert.Equal("data", Read(objSecond));
            objSecond.Close();
            objFirst.Close();
        }

        [Fact]
        public void ClearEmptiesTheRegionForEveryInstance()
        {
            ShareMem objFirst = new ShareMem();
            ShareMem objSecond = new ShareMem();
            objFirst.Init("ShareMemTests.Clear", 1024);
            objSecond.Init("ShareMemTests.Clear", 1024);
            Write(objSecond, "data");
            // Data written by objSecond is cleared through objFirst, and both instances must then
            // report length 0.
            Assert.Equal(0, objFirst.Clear());
            Assert.Equal(0, objFirst.GetLength());
            Assert.Equal(0, objSecond.GetLength());
            objSecond.Close();
            objFirst.Close();
        }

        [Fact]
        public async Task ClearKeepsTheHeaderReadableForAnotherReader()
        {
            ShareMem objFirst = new ShareMem();
            ShareMem objSecond = new ShareMem();
            objFirst.Init("ShareMemTests.ClearWhileRead", 0);
            objSecond.Init("ShareMemTests.ClearWhileRead", 0);
            // Writes 4 * 1024 * 1024 = 4194304 bytes.
            Write(objFirst, new string('x', 4 * 1024 * 1024));
            bool blnDone = false;
            // The reader sets this after its first GetLength call, so Clear runs only once the
            // polling loop is running. Awaiting the task rethrows any exception raised while
            // polling.
            ManualResetEventSlim objStarted = new ManualResetEventSlim();
            Task objReader = Task.Run(() =>
            {
                while (!Volatile.Read(ref blnDone))
                {
                    objSecond.GetLength();
                    objStarted.Set();
                }
            });
            objStarted.Wait();
            Assert.Equal(0, objFirst.Clear());
            Volatile.Write(ref blnDone, true);
            await objReader;
            objSecond.Close();
            objFirst.Close();
        }

        [Fact]
        public void CloseOfTheLastHandleStartsTheRegionAfresh()
        {
            ShareMem objFirst = new ShareMem();
            objFirst.Init("ShareMemTests.Close", 1024);
            Write(objFirst, "data");
            // Closes the only instance before the second Init, which then expects length 0 instead
            // of 4.
            objFirst.Close();
            ShareMem objSecond = new ShareMem();
            Assert.Equal(0, objSecond.Init("ShareMemTests.Close", 1024));
            Assert.Equal(0, objSecond.GetLength());
            objSecond.Close();
        }

        [Fact]
        public void HeaderHoldsLengthAndCount()
        {
            ShareMem objShareMem = new ShareMem();
            objShareMem.Init("ShareMemTests.Header", 1024);
            // After header values 12 and 3 are written and read back, GetLength is expected to
            // report 12.
            Assert.Equal(0, objShareMem.WriteLengthAndCount(12, 3));
            Assert.Equal(0, objShareMem.ReadLengthAndCount());
            Assert.Equal(12, objShareMem.GetLength());
            objShareMem.Close();
        }

        //------------------------------------------------------------------------
        // Error Paths.
        //------------------------------------------------------------------------
        [Fact]
        public void InitWithEmptyNameReturns1()
        {
            ShareMem objShareMem = new ShareMem();
            // An empty name returns 1, so there is nothing to close.
            Assert.Equal(1, objShareMem.Init("", 0));
        }

        [Fact]
        public void InitOnANameTheSystemCannotMakeReturns2()
        {
            ShareMem objShareMem = new ShareMem();
            // A 300-character name is expected to return 2.
            Assert.Equal(2, objShareMem.Init(new string('x', 300), 1024));
        }

        [Fact]
        public void JoinWithALargerSizeReturns3()
        {
            ShareMem objFirst = new ShareMem();
            ShareMem objSecond = new ShareMem();
            objFirst.Init("ShareMemTests.Larger", 1024);
            // Joining a 1024-byte region with size 4096 returns 3. Only objFirst is closed.
            Assert.Equal(3, objSecond.Init("ShareMemTests.Larger", 4096));
            objFirst.Close();
        }

        [Fact]
        public void WritePastTheEndReturns2()
        {
            ShareMem objShareMem = new ShareMem();
            // In a region opened with size 60, the 10-byte write succeeds. One more byte returns
            // 2, and the length stays 10.
            objShareMem.Init("ShareMemTests.WritePastEnd", 60);
            Assert.Equal(0, Write(objShareMem, "0123456789"));
            Assert.Equal(2, Write(objShareMem, "x"));
            Assert.Equal(10, objShareMem.GetLength());
            objShareMem.Close();
        }

        /// <summary>
        /// A count of 2 on a 1-byte array must throw an ArgumentException type. The follow-up Write
        /// runs on a pool thread and must return 0 within the 5000 ms timeout, so a blocked write
        /// fails the test.
        /// </summary>
        [Fact(Timeout = 5000)]
        public async Task WriteOfMoreThanTheArrayThrowsAndFreesTheLock()
        {
            ShareMem objShareMem = new ShareMem();
            objShareMem.Init("ShareMemTests.WriteThrows", 1024);
            Assert.ThrowsAny<ArgumentException>(() => objShareMem.Write(new byte[1], 2));
            Assert.Equal(0, await Task.Run(() => Write(objShareMem, "data")));
            Assert.Equal(4, objShareMem.GetLength());
            objShareMem.Close();
        }

        [Fact]
        public void ReadIntoAShortBufferReturns2()
        {
            ShareMem objShareMem = new ShareMem();
            objShareMem.Init("ShareMemTests.ShortBuffer", 1024);
            Write(objShareMem, "data");
            // A 3-byte buffer for 4 bytes of data makes Read return 2.
            byte[] bytData = new byte[3];
            Assert.Equal(2, objShareMem.Read(ref bytData));
            objShareMem.Close();
        }
    }
}
