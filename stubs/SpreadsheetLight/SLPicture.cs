// Stand-in for SpreadsheetLight's picture, which no registry here serves: SLDocument.InsertPicture
// hands the file and position on to ClosedXML.
namespace SpreadsheetLight.Drawing
{
    public class SLPicture
    {
        internal readonly string path;
        internal double top;
        internal double left;

        public SLPicture(string pictureFileName)
        {
            path = pictureFileName;
        }

        // Zero-based row and column of the picture's top-left corner.
        public void SetPosition(double top, double left)
        {
            this.top = top;
            this.left = left;
        }
    }
}
