/*
 * Reads a version string from the text file named by the first argument and writes it as the
 * archive comment of the zip/jar file named by the second. The text is scanned for a constant
 * declaration line. The jar is then searched backwards from its end for the
 * end-of-central-directory record, whose comment length and comment are overwritten, and anything
 * after the new comment is cut off.
 */
using System;
using System.IO;
using System.Text;

namespace AppendVersionToJarCommentField
{
    class Program
    {
        static void Main(string[] args)
        {
            // Both paths are required; each error waits for a key before exiting.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Incorrect number of arguments supplied\r\nPress any key...");
                Console.ReadKey();
                return;
            }

            string plugin = args[0];

            if (! File.Exists(plugin))
            {
                Console.Error.WriteLine(string.Format("'{0}' does not exist\r\nPress any key...", plugin));
                Console.ReadKey();
                return;
            }

            string jar = args[1];

            if (! File.Exists(jar))
            {
                Console.Error.WriteLine(string.Format("'{0}' does not exist\r\nPress any key...", jar));
                Console.ReadKey();
                return;
            }

            // Stays empty if no line matches, giving a zero-length comment; if several lines
            // match, the last one wins.
            string pluginVersion = "";

            using (var fs = new FileStream(plugin, FileMode.Open, FileAccess.Read))
            {
                using (var sr = new StreamReader(fs))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line.Trim().StartsWith("private static final String VERSION = "))
                        {
                            var i = line.IndexOf("=");
                            // Everything after the first '=' is kept and then trimmed, so `VERSION
                            // = "1.2";` yields 1.2.
                            pluginVersion = line.Substring(i + 1);
                            pluginVersion = pluginVersion.Trim(new char[] { ' ', '\"', ';' });
                        }
                    }
                }
            }

            using (var fs = new FileStream(jar, FileMode.Open, FileAccess.ReadWrite))
            {
                using (var bw = new BinaryWriter(fs))
                {
                    // The end record is at least 22 bytes long, so the search starts at the latest
                    // position it could begin.
                    fs.Seek(fs.Length - 22, SeekOrigin.Begin);

                    long offset;
                    while (true)
                    {
                        // Each ReadByte advances one byte, so stepping back two moves the scan one
                        // byte earlier per iteration.
                        while (fs.ReadByte() != 0x50)
                        {
                            fs.Seek(-2, SeekOrigin.Current);
                        }

                        // Position is one past the 'P', so the record starts at offset - 1.
                        offset = fs.Position;

                        // read "PK\x05\x06", the "end of central directory" signature
                        if (fs.ReadByte() == 0x4b && fs.ReadByte() == 0x05 && fs.ReadByte() == 0x06)
                        {
                            break;
                        }

                        // After a false match, the scan resumes one byte before that 'P'.
                        fs.Seek(offset - 2, SeekOrigin.Begin);
                    }

                    // seek to comment length field
                    fs.Seek(16, SeekOrigin.Current);

                    // write comment length
                    bw.Write((short) pluginVersion.Length);

                    // write comment
                    var newComment = Encoding.ASCII.GetBytes(pluginVersion);
                    // The bytes follow the little-endian 16-bit length written just before them;
                    // Encoding.ASCII turns any non-ASCII character into '?'.
                    bw.Write(newComment);

                    // truncate stream in case the comment was shorter than it was before
                    fs.SetLength(fs.Position);
                }
            }
        }
    }
}
