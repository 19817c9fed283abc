/*
 * Sends the FX2 firmware's vendor control requests (start and stop streaming, GPIF and FIFO setup,
 * firmware version) over the UsbK handle given at construction. Each request goes through
 * VendorRequest, which builds a setup packet with Value and Index zero. A request counts as done
 * only when the driver reports success and exactly the asked length moved.
 */
using System;
using System.Runtime.InteropServices;
using libusbK;

namespace SeltaRel
{
    /// <summary>
    /// FX2 firmware requests on the shared UsbK handle: one vendor control transfer a call, true
    /// when it went through.
    /// </summary>
    class KUsbClass
    {
        private UsbK m_usbk;

        public KUsbClass(UsbK usbk)
        {
            m_usbk = usbk;
        }

        public bool StartStreaming()
        {
            byte[] data = new byte[1];
            return VendorRequest(I2C_Control.REQ_HOST_TO_DEVICE, I2C_Control.VR_START_STREAMINGbc, data, 0);
        }

        public bool StopStreaming()
        {
            byte[] data = new byte[1];
            return VendorRequest(I2C_Control.REQ_HOST_TO_DEVICE, I2C_Control.VR_STOP_STREAMINGbd, data, 0);
        }

        public bool InitGPIF_FIFOs()
        {
            byte[] data = new byte[1];
            return VendorRequest(I2C_Control.REQ_HOST_TO_DEVICE, I2C_Control.VR_INIT_GPIFb9, data, 0);
        }

        public bool GetFx2FirmwareVersion(out short firmwareVersionWord)
        {
            byte[] data = new byte[2];
            bool status = VendorRequest(I2C_Control.REQ_DEVICE_TO_HOST, I2C_Control.VR_GET_FIRMWARE_VERSIONbe, data, 2);
            // The version arrives low byte first: bytes 0x02, 0x01 give 0x0102. It is set even
            // when the request failed, so check the returned status first.
            firmwareVersionWord = (short)(data[0] | (data[1] << 8));
            return status;
        }

        private bool VendorRequest(byte direction, byte request, byte[] data, int length)
        {
            WINUSB_SETUP_PACKET setupPacket;
            int lengthTransferred = 0;

            // The direction bit and the vendor type are ORed into one bmRequestType byte.
            setupPacket.RequestType = (byte)(direction | I2C_Control.REQ_VENDOR);
            setupPacket.Request = request;
            setupPacket.Value = 0;
            setupPacket.Index = 0;
            setupPacket.Length = (ushort)length;

            bool status = m_usbk.ControlTransfer(setupPacket, Marshal.UnsafeAddrOfPinnedArrayElement(data, 0), length, out lengthTransferred, IntPtr.Zero);
            // A zero-length request passes when the driver reports success and zero bytes moved.
            return status && (lengthTransferred == length);
        }
    }
}
