/*
 * Serializes loose objects and Records into a compact typed binary form, and offers AES-CBC, GZip
 * and MD5 helpers. PackRecordList flattens each record into alternating keys and values, packs
 * that with PackTypeObjectList, and packs the resulting byte arrays again as an outer list;
 * UnpackRecordList reverses both levels. The two list methods must stay in step on the tag byte
 * and payload layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Utils
{
    public static class Pack
    {
        /// <summary>
        /// Tag for raw byte arrays; it cannot clash with TypeCode values, which stop at 18.
        /// </summary>
        private const byte BytesType = 255;

        private static Aes Cipher(String key32)
        {
            Aes aes = Aes.Create();
            // The UTF-8 bytes of key32 must be 16, 24 or 32 long, or setting Key throws.
            aes.Key = Encoding.UTF8.GetBytes(key32);

            return aes;
        }

        public static byte[] Encrypt(byte[] data, String key16, String key32, PaddingMode padding)
        {
            // key16 supplies the IV, so its UTF-8 bytes must be exactly 16 long.
            return Cipher(key32).EncryptCbc(data, Encoding.UTF8.GetBytes(key16), padding);
        }

        public static byte[] Decrypt(byte[] data, String key16, String key32, PaddingMode padding)
        {
            return Cipher(key32).DecryptCbc(data, Encoding.UTF8.GetBytes(key16), padding);
        }

        public static byte[] GZipCompress(byte[] data)
        {
            MemoryStream ms = new MemoryStream();

            // The GZip stream must be disposed before ToArray so that its last block and footer
            // reach ms.
            using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress))
                gz.Write(data, 0, data.Length);

            return ms.ToArray();
        }

        public static byte[] GZipDecompress(byte[] data)
        {
            MemoryStream ms = new MemoryStream();

            using (GZipStream gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                gz.CopyTo(ms);

            return ms.ToArray();
        }

        public static String MD5(String s)
        {
            return Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLower();
        }

        /// <summary>
        /// The layout is an Int32 count, then for each item one tag byte and a payload:
        /// length-prefixed bytes for arrays, a ToBinary Int64 for DateTime, nothing for null or
        /// DBNull, and an invariant-culture string otherwise. For { 5, null } that is count 2, then
        /// tag 9 (Int32) with the string "5", then tag 0.
        /// </summary>
        public static byte[] PackTypeObjectList(Object[] list)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8);

            w.Write(list.Length);

            foreach (Object o in list)
            {
                if (o is byte[])
                {
                    w.Write(BytesType);
                    w.Write(((byte[])o).Length);
                    w.Write((byte[])o);
                    continue;
                }

                // Objects that are not IConvertible are tagged String, so they come back as their
                // string form.
                TypeCode type = (o == null || o is IConvertible) ? Convert.GetTypeCode(o) : TypeCode.String;
                w.Write((byte)type);

                if (type == TypeCode.DateTime)
                    w.Write(((DateTime)o).ToBinary());
                else if (type != TypeCode.Empty && type != TypeCode.DBNull)
                    w.Write(Convert.ToString(o, CultureInfo.InvariantCulture));
            }

            return ms.ToArray();
        }

        public static Object[] UnpackTypeObjectList(byte[] data)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
            Object[] list = new Object[r.ReadInt32()];

            for (int i = 0; i < list.Length; i++)
            {
                byte type = r.ReadByte();

                if (type == BytesType)
                    list[i] = r.ReadBytes(r.ReadInt32());
                else if (type == (byte)TypeCode.DateTime)
                    list[i] = DateTime.FromBinary(r.ReadInt64());
                else if (type == (byte)TypeCode.DBNull)
                    list[i] = DBNull.Value;
                else if (type != (byte)TypeCode.Empty)
                    list[i] = Convert.ChangeType(r.ReadString(), (TypeCode)type, CultureInfo.InvariantCulture);
            }

            return list;
        }

        public static byte[] PackRecordList(Record[] records)
        {
            List<Object> list = new List<Object>();

            foreach (Record record in records)
            {
                List<Object> values = new List<Object>();

                foreach (KeyValuePair<String, Object> v in record)
                {
                    values.Add(v.Key);
                    values.Add(v.Value);
                }

                list.Add(PackTypeObjectList(values.ToArray()));
            }

            return PackTypeObjectList(list.ToArray());
        }

        public static T[] UnpackRecordList<T>(byte[] data) where T : Record, new()
        {
            Object[] list = UnpackTypeObjectList(data);
            T[] records = new T[list.Length];

            for (int i = 0; i < list.Length; i++)
            {
                // Each outer element must be a byte array made by PackRecordList, or the cast
                // throws.
                Object[] values = UnpackTypeObjectList((byte[])list[i]);
                records[i] = new T();

                for (int j = 0; j + 1 < values.Length; j += 2)
                    records[i][(String)values[j]] = values[j + 1];
            }

            return records;
        }
    }
}
