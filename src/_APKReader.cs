/*
 * Parses the decompressed archive into a sequence of byte buffers, yielded lazily so that _APKFile
 * can stop as soon as the data is found to be corrupt. Length headers are 4-byte little-endian
 * integers. Strings are read two bytes at a time and split at a zero pair. File data is read to
 * its exact byte count. Each buffer is built in the static bytes list, which every reader instance
 * shares and which is cleared after each yield.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace APKExtractor
{
    class _APKReader : BinaryReader
    {
        public _APKReader(Stream input)
            : base(input)
        {
         }
        public static List<byte> bytes = new List<byte>();
        
        public IEnumerable<byte[]> ReadFields()
        {
            byte[] buffer = new byte[2];
            byte[] headerBuffer = new byte[4];
            int length;
            string getStr;
            string hexValue;
            int fileCount = 0;


            int fieldStep = 2;
            int fieldIndex = 0;
            // The header walk visits field indexes 0, 2 and 4 with a step of 2, then 6 and 7 with
            // a step of 1, and yields each 4-byte header. When each string holds one terminating
            // zero pair, results 0 to 7 are header, string, header, string, header, string,
            // header, header.
            while (fieldIndex < 8)
            {
                getStr = null;
                length = Read(headerBuffer, 0, headerBuffer.Length);
                for (int j = 0; j < headerBuffer.Length; j++)
                {
                    // Each byte's hex is put in front of the earlier ones, so the value is read
                    // little-endian. Example: bytes 2C 01 00 00 become 0000012C, which is 300.
                    hexValue = headerBuffer[j].ToString("X").PadLeft(2, '0');
                    getStr = string.Concat(hexValue, getStr);
                }
                int fieldValue = Convert.ToInt32(getStr, 16);
                _APKReader.bytes.AddRange(headerBuffer);
                yield return _APKReader.bytes.ToArray();
                _APKReader.bytes.Clear();
                // For the first three fields the value counts two-byte units. A zero pair yields
                // the string gathered so far, and the pair is then appended anyway, so it leads
                // the next buffer that is yielded.
                if (fieldIndex < 6)
                {
                    getStr = null;
                    for (int x = 0; x < fieldValue; x++)
                    {
                        length = Read(buffer, 0, buffer.Length);
                        if (buffer[0] == 0 && buffer[1] == 0)
                        {
                            yield return _APKReader.bytes.ToArray();
                            _APKReader.bytes.Clear();
                        }
                        _APKReader.bytes.AddRange(buffer);
                    }
                }
                else
                {
                    // Fields 6 and 7 carry only a value and no string. Field 7 gives the number of
                    // entries that follow.
                    fieldStep = 1;
                    if (fieldIndex == 7)
                    {
                        fileCount = fieldValue;
                        _APKFile.filesToBeCreated = fieldValue;
                    }
                    if (fieldIndex == 6)
                    {
                        _APKFile.tdbSer = Convert.ToString(fieldValue);
                    }
                }
                fieldIndex += fieldStep;
            }


            int filenamelength = 0;
            int contentslength = 0;

            for (int filecounter = 0; filecounter < fileCount; filecounter++)
            {
                // Each entry has two headers. The first is taken as the data length in bytes, and
                // the second as the name length in two-byte units.
                for (int j = 0; j < 2; j++)
                {
                    getStr = null;
                    // read FileName and FileData 
                    length = Read(headerBuffer, 0, headerBuffer.Length);

                    for (int i = 0; i < headerBuffer.Length; i++)
                    {
                        hexValue = headerBuffer[i].ToString("X").PadLeft(2, '0');
                        getStr = string.Concat(hexValue, getStr);
                    }
                    int fieldValue = Convert.ToInt32(getStr, 16);
                    _APKReader.bytes.AddRange(headerBuffer);
                    yield return _APKReader.bytes.ToArray();
                    _APKReader.bytes.Clear();

                    if (j == 0)
                        contentslength = fieldValue;
                    else
                        filenamelength = fieldValue;

                  }

                // Unlike in the header strings, the zero pair is not kept here.
                for (int x = 0; x < filenamelength; x++)
                {
                    length = Read(buffer, 0, buffer.Length);
                    if (buffer[0] == 0 && buffer[1] == 0)
                    {
                        yield return _APKReader.bytes.ToArray();
                        _APKReader.bytes.Clear();
                    }
                    else
                        _APKReader.bytes.AddRange(buffer);
                }

                 // Data is read in chunks of at most two bytes and never past contentslength, so a
                 // length of 5 is read as 2, 2 and 1. A read of zero means the stream ended early:
                 // the flag is set and enumeration stops without yielding the partial data.
                 for (int x = 0; x < contentslength; x += length)
                { 
                    length = Read(buffer, 0, Math.Min(buffer.Length, contentslength - x));
                    if (length <= 0)
                    {
                        _APKFile.corruptFile = true;
                        yield break;
                    }
                    else
                        _APKReader.bytes.AddRange(buffer.Take(length));
                }
                yield return _APKReader.bytes.ToArray();
                _APKReader.bytes.Clear();
               
                
                }
        }
 
       
    }
}
