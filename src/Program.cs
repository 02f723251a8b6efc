/*
 * Extracts the compressed assemblies embedded in each executable listed in Files and writes them,
 * inflated, into a per-executable folder. For each executable, Main loads the whole file into
 * Bytes_file, which ReadName and ReadData also read from, so that field must be set before they
 * are called. It then reads a zero-terminated table of entry pointers, and each pointer leads to a
 * four-field header. The header gives the name position, the data position, the original size and
 * the compressed size, which feed ReadName, ReadData and DeCompress. Every stored position is
 * turned into a file offset by subtracting base_offset.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace unmkbundle
{
    /// <summary>
    /// Files gives each executable and the stored position of its pointer table, and base_offset is
    /// subtracted from that position and from every position read later.
    /// </summary>
    class Program
    {

        /// <summary>
        /// 需要反编译的程序
        /// </summary>
        static FileItem[] Files = new FileItem[] {
                                                        new FileItem(){ FileName="client6",Pos=2885760},
                                                        new FileItem(){ FileName="driver6",Pos=2885760},
                                                        new FileItem(){ FileName="mtouch6",Pos=3844288},
                                                        
                                                        };
        /// <summary>
        /// 文件中实际偏移量
        /// </summary>
        static int base_offset = 4096;
        /// <summary>
        /// Main resets these lists for each executable, so after the loop they hold only the last
        /// executable's entries.
        /// </summary>
        static List<uint> CompressedAssemblyItemPosList = new List<uint>();
        static List<CompressedAssembly> CompressedAssemblyList = new List<CompressedAssembly>();

        static byte[] Bytes_file;

        /// <summary>
        /// Captured once at startup, so every output folder from one run shares the same timestamp
        /// suffix.
        /// </summary>
        static string currentTime = DateTime.Now.ToString("yyyyMMddHHmmss");

        /// <summary>
        /// 反编译 Files 中的程序
        /// </summary>
        static void Main(string[] args)
        {

            foreach (var item in Files)
            {
                #region 操作文件

                CompressedAssemblyItemPosList = new List<uint>();
                CompressedAssemblyList = new List<CompressedAssembly>();
                Bytes_file = null;


                string folderName = item.FileName + "_" + currentTime;
                //读取到内存当中
                Bytes_file = File.ReadAllBytes(item.FileName);
                using (MemoryStream ms = new MemoryStream(Bytes_file))
                using (BinaryReader my = new BinaryReader(ms))
                {
                    #region 读取分面位置
                    // The subtraction is done as a long, so with base_offset 4096 a Pos of 2885760
                    // seeks to byte 2881664, and a Pos below 4096 gives a negative seek that makes
                    // MemoryStream throw.
                    my.BaseStream.Seek(item.Pos - base_offset, SeekOrigin.Begin);
                    uint tmp = 0;
                    // Reads little-endian uint32 pointers until a zero one, which is added to the
                    // list too; a table with no zero runs to the end of the data and throws
                    // EndOfStreamException.
                    do
                    {
                        tmp = my.ReadUInt32();
                        CompressedAssemblyItemPosList.Add(tmp);
                    } while (tmp != 0);
                    #endregion
                    my.Close();
                }
                #endregion


                foreach (var item_pos in CompressedAssemblyItemPosList)
                {

                    // Skips the zero terminator that the table loop stored as its last element.
                    if (item_pos == 0)
                    {
                        continue;
                    }
                    #region 处理分块

                    using (MemoryStream ms_cassm_item = new MemoryStream(Bytes_file))
                    {
                        ms_cassm_item.Seek(item_pos - base_offset, SeekOrigin.Begin);
                        using (BinaryReader r = new BinaryReader(ms_cassm_item))
                        {
                            #region 开始
                            //文件名的位置
                            uint name_pos = r.ReadUInt32();
                            //压缩数据的位置
                            uint data_compressed_pos = r.ReadUInt32();
                            //源文件大小
                            uint source_size = r.ReadUInt32();
                            //压缩大小
                            uint compressed_size = r.ReadUInt32();


                            // The header's source_size is stored but never compared with the
                            // length of the inflated data.
                            MonoBundledAssembly mba = new MonoBundledAssembly()
                            {
                                name_pos = name_pos,
                                data_compressed_pos = data_compressed_pos,
                                size = source_size,
                                name = ReadName(name_pos),
                                data_compressed = ReadData(data_compressed_pos, compressed_size)
                            };

                            Console.WriteLine(string.Format("从 [{0}] 解压 [{1}] 到 [{2}]", item.FileName, mba.name, folderName));

                            mba.data = DeCompress(mba.data_compressed);
                            string outputPath = Path.Combine(folderName, mba.name);
                            // The name comes from the file itself, so the joined path is checked
                            // against the output folder before anything is written.
                            if (!IsInsideFolder(folderName, outputPath))
                            {
                                throw new InvalidDataException(string.Format("程序集名称 [{0}] 超出输出目录 [{1}]", mba.name, folderName));
                            }
                            if (!Directory.Exists(folderName))
                            {
                                Directory.CreateDirectory(folderName);
                            }
                            File.WriteAllBytes(outputPath, mba.data);
                            CompressedAssembly ca = new CompressedAssembly()
                            {
                                assembly = mba,
                                compressed_size = compressed_size
                            };


                            CompressedAssemblyList.Add(ca);


                            #endregion
                            r.Close();
                        }
                        ms_cassm_item.Close();
                    }


                    #endregion
                }
            }
            Console.ReadKey(true);
        }


        /// <summary>
        /// One entry's raw header fields together with its name, its compressed bytes and, once
        /// Main has inflated them, its data.
        /// </summary>
        public class MonoBundledAssembly
        {
            public uint name_pos;
            public string name;
            public uint data_compressed_pos;
            public byte[] data_compressed;
            public byte[] data;
            public uint size;
        }

        /// <summary>
        /// 压缩后的class
        /// </summary>
        public class CompressedAssembly
        {
            public MonoBundledAssembly assembly;
            public uint compressed_size;
        }


        public class FileItem
        {
            public string FileName;
            public uint Pos;
        }

        /// <summary>
        /// 根据位置获取文件名称
        /// </summary>
        /// <param name="pos"></param>
        /// <returns></returns>
        static string ReadName(uint pos)
        {
            string str = string.Empty;
            using (MemoryStream ms = new MemoryStream(Bytes_file))
            using (BinaryReader my = new BinaryReader(ms))
            {
                // Counts bytes up to the NUL, then seeks back and reads exactly that many bytes,
                // so the terminator is left out of the name; a name with no NUL before the end
                // throws EndOfStreamException.
                my.BaseStream.Seek(pos - base_offset, SeekOrigin.Begin);
                int len = 0;
                while (my.ReadByte() != 0)
                {
                    len++;
                }
                my.BaseStream.Seek(pos - base_offset, SeekOrigin.Begin);
                var bs = my.ReadBytes(len);
                // Bytes above 127 decode as '?' under ASCII.
                str = System.Text.Encoding.ASCII.GetString(bs);
                my.Close();
            }
            return str;
        }

        static bool IsInsideFolder(string folder, string path)
        {
            // A trailing separator is appended so that folder "a_1" does not accept "a_10/x.dll";
            // the comparison also ignores case.
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        static byte[] ReadData(uint pos, uint compressed_size)
        {
            byte[] bytes;
            using (MemoryStream ms = new MemoryStream(Bytes_file))
            using (BinaryReader my = new BinaryReader(ms))
            {
                my.BaseStream.Seek(pos - base_offset, SeekOrigin.Begin);
                // BinaryReader.ReadBytes returns a shorter array if the data ends before
                // compressed_size bytes, and this short array is then passed to DeCompress
                // unchanged.
                bytes = my.ReadBytes((int)compressed_size);
                my.Close();
            }
            return bytes;

        }

        public static byte[] DeCompress(byte[] pBytes)
        {
            // InflaterInputStream with its default Inflater expects zlib-wrapped deflate data,
            // header included, rather than raw deflate.
            InflaterInputStream inflate = new InflaterInputStream(new MemoryStream(pBytes));

            MemoryStream stream = new MemoryStream();
            byte[] data = new byte[4096];
            // Copies in chunks of up to 4096 bytes until Read returns 0, so the output is as long
            // as the stream inflates to.
            while (true)
            {
                int sz = inflate.Read(data, 0, data.Length);
                if (sz > 0)
                {
                    stream.Write(data, 0, sz);
                }
                else
                    break;
            }

            inflate.Close();

            return stream.ToArray();
        }








    }
}
