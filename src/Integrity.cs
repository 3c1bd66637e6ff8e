/*
 * Reads the CRC stored for each entry of a ZIP file's central directory and computes CRC-32 over
 * buffers, so the two can be compared. ReadCrc needs a seekable stream and leaves it open at
 * position 0.
 */
using System;
using System.IO;
using System.Text;

namespace Circle {
    /// <summary>Простая потоковая проверка CRC-32 для ZIP-обновлений.</summary>
    internal static class Integrity {
        static readonly uint[] table = Table();
        static uint[] Table() {
            var value = new uint[256];
            for (uint n = 0; n < 256; n++) {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) == 0 ? c >> 1 : 0xedb88320 ^ (c >> 1);
                value[n] = c;
            }
            return value;
        }
        /// <summary>
        /// Applies no initial or final inversion; the caller supplies the start value and the final
        /// step.
        /// </summary>
        public static uint Update(uint crc, byte[] buf, int count) {
            for (int i = 0; i < count; i++) crc = table[(crc ^ buf[i]) & 255] ^ (crc >> 8);
            return crc;
        }
        public static uint[] ReadCrc(Stream stream) {
            var archive = new BinaryReader(stream, Encoding.UTF8, true);
            // The end record is 22 bytes plus a comment of up to 65535 bytes, so it lies within
            // the last 65557.
            int scan = (int)Math.Min(65557L, stream.Length);
            stream.Position = stream.Length - scan;
            byte[] raw = archive.ReadBytes(scan);
            int eocd = scan - 22;
            // Walks back to a signature whose record, with its stated comment length, ends exactly
            // at the stream end. Signature bytes inside a comment or inside data therefore do not
            // match.
            for (; eocd >= 0 && (BitConverter.ToUInt32(raw, eocd) != 0x06054b50 ||
                 eocd + 22 + BitConverter.ToUInt16(raw, eocd + 20) != scan); eocd--) {}
            Game.Check(eocd >= 0, "ZIP повреждён или не завершён.");
            int count = BitConverter.ToUInt16(raw, eocd + 10);
            Game.Check(count <= 8000 && BitConverter.ToUInt32(raw, eocd + 4) == 0 &&
                       BitConverter.ToUInt16(raw, eocd + 8) == count,
                "Поддерживается обычный однотомный ZIP до 8000 записей.");
            long offset = BitConverter.ToUInt32(raw, eocd + 16);
            long central = stream.Length - scan + eocd;
            // The directory must end exactly where the end record begins.
            Game.Check(offset + BitConverter.ToUInt32(raw, eocd + 12) == central,
                       "Некорректный заголовок ZIP.");
            stream.Position = offset;
            var result = new uint[count];
            // Walks each fixed 46-byte header. Flag bit 0 marks encryption, and the name, extra
            // and comment lengths set how far the next entry starts.
            for (int i = 0; i < count; i++) {
                Game.Check(archive.ReadUInt32() == 0x02014b50, "Некорректный каталог ZIP.");
                stream.Position += 4;
                Game.Check((archive.ReadUInt16() & 1) == 0, "ZIP с паролем не поддерживается.");
                stream.Position += 6;
                result[i] = archive.ReadUInt32();
                stream.Position += 8;
                int tail = archive.ReadUInt16() + archive.ReadUInt16() + archive.ReadUInt16();
                stream.Position += 12 + tail;
            }
            Game.Check(stream.Position == central, "Размер каталога ZIP не совпадает.");
            stream.Position = 0;
            return result;
        }
    }
}
