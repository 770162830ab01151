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
            long length;
            string getStr;
            string hexValue;
            int mi = 0;


            int _2byte = 2;
            int _readLength = 0;
            while (_readLength < 8)
            {
                getStr = null;
                length = Read(headerBuffer, 0, 4);
                for (int j = 0; j < headerBuffer.Length; j++)
                {
                    hexValue = headerBuffer[j].ToString("X").PadLeft(2, '0');
                    getStr = string.Concat(hexValue, getStr);
                }
                int get10value = Convert.ToInt32(getStr, 16);
                _APKReader.bytes.AddRange(headerBuffer);
                yield return _APKReader.bytes.ToArray();
                _APKReader.bytes.Clear();
                if (_readLength < 6)
                {
                    getStr = null;
                    for (int x = 0; x < get10value; x++)
                    {
                        length = Read(buffer, 0, 2);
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
                    _2byte = 1;
                    if (_readLength == 7)
                    {
                        mi = get10value;
                        _APKFile.filesToBeCreated = get10value;
                    }
                    if (_readLength == 6)
                    {
                        _APKFile.tdbSer = Convert.ToString(get10value);
                    }
                }
                _readLength += _2byte;
            }


            int filenamelength = 0;
            int contentslength = 0;

            for (int filecounter = 0; filecounter < mi; filecounter++)
            {
                for (int j = 0; j < 2; j++)
                {
                    getStr = null;
                    // read FileName and FileData 
                    length = Read(headerBuffer, 0, 4);

                    for (int i = 0; i < headerBuffer.Length; i++)
                    {
                        hexValue = headerBuffer[i].ToString("X").PadLeft(2, '0');
                        getStr = string.Concat(hexValue, getStr);
                    }
                    int get10value = Convert.ToInt32(getStr, 16);
                    _APKReader.bytes.AddRange(headerBuffer);
                    yield return _APKReader.bytes.ToArray();
                    _APKReader.bytes.Clear();

                    if (j == 0)
                        contentslength = get10value;
                    else
                        filenamelength = get10value;

                  }

                for (int x = 0; x < filenamelength; x++)
                {
                    length = Read(buffer, 0, 2);
                    if (buffer[0] == 0 && buffer[1] == 0)
                    {
                        yield return _APKReader.bytes.ToArray();
                        _APKReader.bytes.Clear();
                    }
                    else
                        _APKReader.bytes.AddRange(buffer);
                }

                 for (int x = 0; x < contentslength; x += (int)length)
                { 
                    length = Read(buffer, 0, Math.Min(2, contentslength - x));
                    if (length <= 0)
                    {
                        _APKFile.corruptFile = true;
                        yield break;
                    }
                    else
                        _APKReader.bytes.AddRange(buffer.Take((int)length));
                }
                yield return _APKReader.bytes.ToArray();
                _APKReader.bytes.Clear();
               
                
                }
        }
 
       
    }
}
