/*
 * Holds one archived entry. The name is decoded from UTF-16 little-endian bytes, and the data is
 * wrapped in a MemoryStream over the whole buffer.
 */
using System.IO;
using System.Text;

namespace APKExtractor
{
    class _APKContents
    {

        private string fileName;
        private MemoryStream contents;

        public _APKContents(byte[] nameBuffer, byte[] contentsBuffer, bool lastFile)
        {
            fileName = System.Text.Encoding.Unicode.GetString(nameBuffer);
            contents = new MemoryStream(contentsBuffer, 0, contentsBuffer.Length);
        }
        public string FileName
        {
            get { return fileName; }
        }
        public MemoryStream Contents
        {
            get { return contents; }
        }
   }
}
