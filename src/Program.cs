/*
 * Regenerates the checksum list of a software directory. Main reads all_files_checksum.txt, takes
 * the file path from each line, sums that file with GenFileChecksumV5 or GenFileChecksumV6, and
 * collects "checksum  path" lines for the output file. The variant is chosen once per run from
 * whether an IMAGES\download_agent directory exists, and every line uses it. The output is written
 * only after every listed file has been summed, so a failure on any line writes nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GenChecksum
{
    class Program
    {
        const string VERSION = "1.0.4";

        /// <summary>
        /// Adds every byte into a 16-bit sum that wraps on overflow. It prints the exception and
        /// returns false when opening the file or the reader fails. Example: bytes 01 02 03 sum to
        /// 6, and the odd-length rule then adds 0xFF, giving 0x105.
        /// </summary>
        static bool GenFileChecksumV5(string path, out ushort checksum)
        {
            checksum = 0;
            var fileInfo = new FileInfo(path);
            FileStream fileStream;
            BinaryReader reader;

            try
            {
                fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                return false;
            }

            long fileLength = fileInfo.Length;

            try
            {
                reader = new BinaryReader(fileStream, Encoding.ASCII);
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                fileStream.Close();
                return false;
            }

            while(true)
            {
                try
                {
                    checksum += reader.ReadByte();
                }
                catch(EndOfStreamException)
                {
                    // EOF
                    break;
                }

            }

            // Odd-length files below 16777216 bytes get one extra 0xFF, except the three named
            // files. The backslash form matches because Main converts the paths before calling.
            if(fileLength < 16777216 && fileLength % 2 != 0)
            {
                // Add 0xFF
                if(!path.Contains("IMAGES\\Efuse.ini")
                && !path.Contains("IMAGES\\efuse.xml")
                && !path.Contains("IMAGES\\auth_sv5.auth"))
                {
                    checksum += 0xFF;
                }
            }

            reader.Close();
            fileStream.Close();

            return true;
        }

        /// <summary>
        /// Sums the file as little-endian 32-bit words, wrapping modulo 2^32, then adds the
        /// remaining 0 to 3 bytes one at a time. Example: bytes 01 00 00 00 02 03 give one word of
        /// 1 plus trailing bytes 2 and 3, so 6.
        /// </summary>
        static bool GenFileChecksumV6(string path, out uint checksum)
        {
            checksum = 0;
            var fileInfo = new FileInfo(path);
            FileStream fileStream;
            BinaryReader reader;

            try
            {
                fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                return false;
            }

            long fileLength = fileInfo.Length;

            try
            {
                reader = new BinaryReader(fileStream, Encoding.ASCII);
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                fileStream.Close();
                return false;
            }

            // The word count comes from the length read through FileInfo. Integer division leaves
            // the tail bytes for the byte loop below.
            for(int i = 0; i < fileLength / 4; i++)
            {
                checksum += reader.ReadUInt32();
            }

            while(true)
            {
                try
                {
                    checksum += reader.ReadByte();
                }
                catch(EndOfStreamException)
                {
                    // EOF
                    break;
                }

            }

            reader.Close();
            fileStream.Close();

            return true;
        }

        /// <summary>
        /// Exit codes are 0 when done, 1 for too few arguments, 2 for a list line without a space,
        /// 3 for a file that cannot be summed, and 4 when the output cannot be written.
        /// </summary>
        static int Main(string[] args)
        {
            Console.WriteLine("ZENRIDOR SW checksum generation tool v" + VERSION);

            if(args.Length < 2)
            {
                Console.WriteLine("Usage: GenChecksum <SW_directory> <Out_List_File_Path>. <SW_Directory> must contain all_files_checksum.txt.");
                return 1;
            }

            string swDirPath = args[0];
            Console.WriteLine("Loading package: " + swDirPath);

            string[] allFilesChecksumText = File.ReadAllLines(swDirPath + "\\all_files_checksum.txt");

            var newChecksumTextList = new List<string>();

            bool v6;

            if(new DirectoryInfo(swDirPath + "\\IMAGES\\download_agent\\").Exists)
            {
                // V6 package
                v6 = true;
            }
            else
            {
                // V5 package
                v6 = false;
            }

            foreach(string line in allFilesChecksumText)
            {
                if(!line.Contains(" "))
                {
                    Console.WriteLine("Invalid line: " + line);
                    return 2;
                }

                // Everything after the last space is taken as the path, and the old checksum
                // column is dropped. Example: "1a2b  IMAGES/boot.img" gives "IMAGES\boot.img".
                // Substring keeps the leading space, so Trim is needed.
                string fileRelativePath = line.Substring(line.LastIndexOf(' ')).Replace("/", "\\").Trim();
                string fileFullPath = swDirPath + "\\" + fileRelativePath;

                if(v6)
                {
                    uint checksum;
                    if(!GenFileChecksumV6(fileFullPath, out checksum))
                    {
                        Console.WriteLine("Calc checksum error: " + fileRelativePath);
                        return 3;
                    }

                    // The sum is written as lowercase hex padded to 8 digits, so 6 becomes
                    // "00000006". The V5 branch pads to 4 digits instead.
                    string checksumString = checksum.ToString("x").PadLeft(8, '0');

                    Console.WriteLine("Checksum of file " + fileRelativePath + ": " + checksumString);

                    newChecksumTextList.Add(checksumString + "  " + fileRelativePath);
                }
                else
                {
                    ushort checksum;

                    if(!GenFileChecksumV5(fileFullPath, out checksum))
                    {
                        Console.WriteLine("Calc checksum error: " + fileRelativePath);
                        return 3;
                    }

                    string checksumString = checksum.ToString("x").PadLeft(4, '0');

                    Console.WriteLine("Checksum of file " + fileRelativePath + ": " + checksumString);

                    newChecksumTextList.Add(checksumString + "  " + fileRelativePath);
                }
            }

            string outPath = args[1];
            Console.WriteLine("Writing checksum file to: " + outPath);

            try
            {
                // Lines are written as ASCII in the same order as the input list.
                File.WriteAllLines(outPath, newChecksumTextList, Encoding.ASCII);
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
                return 4;
            }

            Console.WriteLine("Done.");
            return 0;
        }
    }
}
