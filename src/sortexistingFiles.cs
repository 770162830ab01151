/*
 * Pairs a file name string with an integer index in two public fields.
 */
namespace APKExtractor
{
    class sortexistingFiles
    {
        public string existName;
        public int existIndex;
    }
}
