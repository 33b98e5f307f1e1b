// Stand-in for the market feed: appends one 126-byte record to a buffer file for each line it reads.
using System;
using System.Globalization;
using System.IO;
using Solvelin.CSL;

namespace TbcFeed
{
    public static class Feed
    {
        private const int RecordSize = 126;
        private const short TransKind = 17;

        /// <summary>
        /// Appends the record of a line "&lt;seccode&gt; &lt;KIND&gt;=&lt;value&gt; ..." at the file's
        /// next index, stamped with updTime (Unix seconds); FormatException when the line can't be read.
        /// </summary>
        public static void Append(string file, int updTime, string line)
        {
            string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts.Length - 1 > (RecordSize - 16) / 5)
            {
                throw new FormatException("expected a seccode and at most 22 values");
            }
            int seccode = int.Parse(parts[0], CultureInfo.InvariantCulture);

            byte[] record = new byte[RecordSize];
            BinaryWriter bw = new BinaryWriter(new MemoryStream(record));
            bw.Seek(4, SeekOrigin.Begin);
            bw.Write(updTime);
            bw.Write(seccode);
            bw.Write(TransKind);
            bw.Write((short)(parts.Length - 1));
            for (int i = 1; i < parts.Length; i++)
            {
                string[] kv = parts[i].Split('=');
                BrValKind bvk;
                if (kv.Length != 2 || !Enum.TryParse(kv[0], true, out bvk) || !Enum.IsDefined(bvk))
                {
                    throw new FormatException("not KIND=value: " + parts[i]);
                }
                bw.Write((byte)bvk);
                bw.Write(ToStoredWord(decimal.Parse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture)));
            }

            using (FileStream fs = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
            {
                long index = fs.Length / RecordSize;
                BitConverter.TryWriteBytes(new Span<byte>(record, 0, 4), (int)(index ^ 3467427567));
                fs.Seek(index * RecordSize, SeekOrigin.Begin);
                fs.Write(record, 0, RecordSize);
            }
        }

        /// <summary>The mantissa in the upper 28 bits, the count of decimals (0-9) in the low 4.</summary>
        private static int ToStoredWord(decimal value)
        {
            int decimals = value.Scale;
            decimal mantissa = value * (decimal)Math.Pow(10, decimals);
            if (decimals > 9 || mantissa < -(1 << 27) || mantissa >= (1 << 27))
            {
                throw new FormatException("value out of range: " + value);
            }
            return ((int)mantissa << 4) | decimals;
        }

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: TbcFeed <buffer file>, then lines \"<seccode> <KIND>=<value> ...\"");
                return 2;
            }
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    Append(args[0], (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds(), line);
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException)
                {
                    Console.Error.WriteLine("skipped \"{0}\": {1}", line, ex.Message);
                }
            }
            return 0;
        }
    }
}
