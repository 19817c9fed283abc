using System.Windows.Forms;

namespace SeltaRel
{
    /// <summary>
    /// The controls that ReadISOStream's ExtractData methods write to.
    /// </summary>
    class SyroVik_UtilityForm : Form
    {
        public PictureBox pbReceivedImage;
        public TextBox tbBytesTransferred;
        public TextBox tbFrameBuffer;
        public TextBox tbDelimiterDetectionCount;
        public TextBox tbData;
    }
}
