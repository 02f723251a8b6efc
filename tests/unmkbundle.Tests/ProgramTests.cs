/*
 * Tests the built unmkbundle program end to end: each test writes fake bundle files named client6,
 * driver6 and mtouch6 into a fresh temp folder and runs the program there inside a terminal.
 * WriteBundle lays out a pointer table, 16-byte entry records, names and zlib data at the fixed
 * table addresses. Run presses the closing key and returns the exit code and terminal output. The
 * tests then check the extracted folders and files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace unmkbundle.Tests
{
    public class ProgramTests
    {
        // Table addresses fixed in Program.Files.
        const uint ClientPos = 2885760, DriverPos = 2885760, MtouchPos = 3844288;

        [Fact]
        public void ExtractsEveryEntryOfEveryFile()
        {
            string dir = NewFolder();
            var client = new[] { ("a.dll", Bytes("client a")), ("b.dll", Bytes("client b, longer: " + new string('b', 5000))) };
            var driver = new[] { ("driver.dll", Bytes("driver")) };
            var mtouch = new[] { ("mtouch.exe", Bytes("mtouch")), ("mscorlib.dll", Bytes("corlib")) };
            WriteBundle(dir, "client6", ClientPos, client);
            WriteBundle(dir, "driver6", DriverPos, driver);
            WriteBundle(dir, "mtouch6", MtouchPos, mtouch);

            var (code, output) = Run(dir);

            Assert.Equal(0, code);
            foreach (var (file, entries) in new[] { ("client6", client), ("driver6", driver), ("mtouch6", mtouch) })
            {
                // Exactly one folder per bundle file is expected, named after the file plus 14
                // digits.
                string folder = Assert.Single(Directory.GetDirectories(dir, file + "_*"));
                Assert.Matches("^" + file + @"_\d{14}$", Path.GetFileName(folder));
                foreach (var (name, data) in entries)
                {
                    Assert.Equal(data, File.ReadAllBytes(Path.Combine(folder, name)));
                    // Each entry name must also appear in the terminal output.
                    Assert.Contains(name, output);
                }
            }
        }

        [Fact]
        public void EmptyTableWritesNoFolderAndEscapingNameStopsTheRun()
        {
            string dir = NewFolder();
            // A bundle with no entries is just the zero terminator at the table address.
            WriteBundle(dir, "client6", ClientPos);
            WriteBundle(dir, "driver6", DriverPos, ("good.dll", Bytes("good")), ("../escape.dll", Bytes("escape")));
            WriteBundle(dir, "mtouch6", MtouchPos, ("mtouch.exe", Bytes("mtouch")));

            var (code, output) = Run(dir);

            // The assertions below expect the files to be handled in the order client6, driver6,
            // mtouch6: the empty client6 leaves no folder, good.dll in driver6 is written, and the
            // run stops at "../escape.dll" before mtouch6.
            Assert.NotEqual(0, code);
            Assert.Contains("InvalidDataException", output);
            string folder = Assert.Single(Directory.GetDirectories(dir, "driver6_*"));
            Assert.Equal(Bytes("good"), File.ReadAllBytes(Path.Combine(folder, "good.dll")));
            Assert.False(File.Exists(Path.Combine(dir, "escape.dll")));
            Assert.Empty(Directory.GetDirectories(dir, "client6_*"));
            Assert.Empty(Directory.GetDirectories(dir, "mtouch6_*"));
        }

        static byte[] Bytes(string text) => Encoding.ASCII.GetBytes(text);

        static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "unmkbundle-" + Guid.NewGuid().ToString("N"))).FullName;

        // Writes a file with its pointer table at pos - 4096, then the entries, then each name and zlib stream.
        static void WriteBundle(string dir, string file, uint pos, params (string Name, byte[] Data)[] entries)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Pointers in the file are file offsets plus 4096. For example, with two entries at
            // pos 2885760, table is 2881664, entry_base is 2881676 (two pointers plus terminator)
            // and blob is 2881708 (two 16-byte records).
            long table = pos - 4096, entry_base = table + 4 * (entries.Length + 1), blob = entry_base + 16 * entries.Length;
            for (int i = 0; i < entries.Length; i++)
            {
                var compressed = new MemoryStream();
                // Disposing the zlib stream flushes its final block, so ToArray below gets the
                // whole stream.
                using (var z = new ZLibStream(compressed, CompressionLevel.Optimal))
                {
                    z.Write(entries[i].Data);
                }
                byte[] name = Encoding.ASCII.GetBytes(entries[i].Name + "\0");
                byte[] data = compressed.ToArray();
                // Setting the position past the end makes the MemoryStream zero-fill the gap when
                // it is written.
                ms.Position = table + 4 * i;
                w.Write((uint)(entry_base + 16 * i + 4096));
                ms.Position = entry_base + 16 * i;
                // The record holds the name pointer, data pointer, uncompressed length and
                // compressed length.
                w.Write((uint)(blob + 4096));
                w.Write((uint)(blob + name.Length + 4096));
                w.Write((uint)entries[i].Data.Length);
                w.Write((uint)data.Length);
                ms.Position = blob;
                w.Write(name);
                w.Write(data);
                blob = ms.Position;
            }
            ms.Position = table + 4 * entries.Length;
            w.Write(0u);
            File.WriteAllBytes(Path.Combine(dir, file), ms.ToArray());
        }

        // Runs the built program in a terminal, as a user does, and presses a key for its closing ReadKey.
        static (int Code, string Output) Run(string dir)
        {
            string dll = Path.Combine(AppContext.BaseDirectory, "unmkbundle.dll");
            // script runs the command under a pseudo-terminal and sends its typescript to
            // /dev/null; -e passes on the child's exit code.
            var start = new ProcessStartInfo("script", $"-qec \"dotnet {dll}\" /dev/null")
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using var p = Process.Start(start);
            // The key is sent before the program reaches ReadKey and waits in the terminal input
            // until it is read.
            p.StandardInput.Write("x");
            p.StandardInput.Flush();
            // Reading starts before the wait so the output pipe is drained and the child cannot
            // block on a full buffer.
            var output = p.StandardOutput.ReadToEndAsync();
            bool exited = p.WaitForExit(120_000);
            if (!exited)
            {
                // A hung run is killed with its process tree before the assertion fails.
                p.Kill(true);
            }
            Assert.True(exited, "the program did not return after the key press");
            return (p.ExitCode, output.Result);
        }
    }
}
