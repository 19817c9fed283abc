/*
 * Groups one isochronous read's byte buffer, its pin handle, packet descriptor and overlapped
 * handle, and copies all but the buffer to another item.
 */
namespace SeltaRel
{
	using System.Runtime.InteropServices;
	using libusbK;

	internal class IsoTransferItem {
        public byte[]   Buffer ;
        public GCHandle BufferGC ;
        public IsoK     Iso ;
        public KOVL_HANDLE Ovl ;
        /// <summary>
        /// The target keeps its own Buffer but gets this item's pin handle, which still pins this
        /// item's array.
        /// </summary>
        public void CopySansBuffer(IsoTransferItem targetITI) {
            targetITI.BufferGC = this.BufferGC;
            targetITI.Iso      = this.Iso;
            targetITI.Ovl       = this.Ovl;
        }
    }
}
