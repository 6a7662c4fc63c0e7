/*
 * Mutable pair of a file name and a file path, both set by the constructor and changeable
 * afterwards through plain properties without validation.
 */
namespace CoreLib
{
    public class ToolboxSite
    {
        public ToolboxSite(string fileName, string filePath)
        {
            FileName = fileName;
            FilePath = filePath;
        }
        private string fileName;
        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }
        private string filePath;
        public string FilePath
        {
            get { return filePath; }
            set { filePath = value; }
        }
    }
}
