/*
 * Writes each command-line item after the first into a shared region named by the first argument,
 * then opens a second instance on that name and reads all items back as one string. It then clears
 * the region through the reader and closes both instances. Both calls to Init pass size 0.
 */
using System;
using System.Text;

namespace ShareMem.Example
{
    public class Program /* NOTES : One Instance Writes A Region, A Second Joins And Reads It. */
    {
        /// <summary>
        /// Usage: ShareMemExample NAME ITEM...
        /// </summary>
        public static void Main(string[] args)
        {
            ShareMem objWriter = new ShareMem();
            ShareMem objReader = new ShareMem();
            // Init returns 0 on success. Any other code is printed, and the program stops before
            // anything is written.
            int intResult = objWriter.Init(args[0], 0);
            if (intResult != 0)
            {
                Console.WriteLine(intResult);
                return;
            }
            // Items start at index 1 because args[0] is the region name. Each Write appends, so
            // items "a" and "bc" read back as "abc".
            for (int intCounter = 1; intCounter < args.Length; intCounter++)
            {
                byte[] bytItem = Encoding.UTF8.GetBytes(args[intCounter]);
                Console.WriteLine("Write " + args[intCounter] + ": " + objWriter.Write(bytItem, bytItem.Length));
            }

            Console.WriteLine("Init: " + objReader.Init(args[0], 0));
            // The buffer is sized from the length the reader sees, so Read fills it with exactly
            // the bytes written above.
            byte[] bytData = new byte[objReader.GetLength()];
            Console.WriteLine("Length: " + bytData.Length);
            objReader.Read(ref bytData);
            Console.WriteLine("Read: " + Encoding.UTF8.GetString(bytData));

            // Printing the length again after Clear shows whether the reader now sees an empty
            // region.
            Console.WriteLine("Clear: " + objReader.Clear());
            Console.WriteLine("Length: " + objReader.GetLength());
            objReader.Close();
            objWriter.Close();
        }
    }
}
