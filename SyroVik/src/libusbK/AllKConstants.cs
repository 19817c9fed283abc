namespace libusbK
{
    /// <summary>Provides constants used in the libusbK.net library.  Commonly used constants are located in this file.</summary>
    public static class AllKConstants
    {
        /// <summary>Maximum character length of a KLST string including the NULL terminator.</summary>
        public const int KLST_STRING_MAX_LEN = 256;

        /// <summary>The name of the libusbK dll file.</summary>
        public const string LIBUSBK_DLL = "libusbK.dll";
        /// <summary>Configure descriptor. If bit 4 is set, device is powered from cable.</summary>
        /// <remarks>defined val 0xC0  or  0x40  or  0x80 
        /// bits 0..5 reserved, set to 0. bit 7 set to 1, bit 6 =0 bus powered, 1 = self powered; bit 5 remote wakeup bit, 0 = none, 1 = remote wakeup</remarks>
        public const byte USB_CONFIG_POWERED_MASK = 0xC0;
        /// <summary>Mask for the endpoint number in ENDPOINT_DESCRIPTOR.bEndpointAddress.</summary>
        public const byte USB_ENDPOINT_ADDRESS_MASK = 0x0F; /* 0000 1111 */
        /// <summary>Mask for the endpoint direction (0-OUT and 1-IN) in ENDPOINT_DESCRIPTOR.bEndpointAddress.</summary>
        public const byte USB_ENDPOINT_DIRECTION_MASK = 0x80;  /* 1000 0000 */
    }

    /// <summary>Defines the direction of a setup packet's data stage.</summary>
    public enum BMREQUEST_DIR
    {
        /// <summary>The setup direction is HOST TO DEVICE.</summary>
        HOST_TO_DEVICE = 0,

        /// <summary>The setup direction is DEVICE TO HOST.</summary>
        DEVICE_TO_HOST = 1,
    }

    /// <summary>Defines the recipient of a setup packet.</summary>
    public enum BMREQUEST_RECIPIENT
    {

        /// <summary>The recipient is the DEVICE.</summary>
        DEVICE = 0,

        /// <summary>The recipient is an INTERFACE.</summary>
        INTERFACE = 1,

        /// <summary>The recipient is an ENDPOINT.</summary>
        ENDPOINT = 2,

        /// <summary>The recipient is some other element.</summary>
        OTHER = 3,
    }

    /// <summary>Defines the type of a setup packet.</summary>
    public enum BMREQUEST_TYPE
    {

        /// <summary>The request type is STANDARD.</summary>
        STANDARD = 0,

        /// <summary>The request type is CLASS.</summary>
        CLASS = 1,

        /// <summary>The request type is VENDOR specific.</summary>
        VENDOR = 2,
    }

    /// <summary>Defines a device info type code.</summary>
    /// <remarks>NOTE Only 'Speed' (defined as DEVICE_SPEED) is supported.</remarks>
    public enum DeviceInformationType
    {
        /// <summary>Query for DEVICE_SPEED.</summary>
        DEVICE_SPEED = (1),
    }
    /// <summary>Defines a endpoint types.</summary>
    public enum EndpointType
    {
        /// <summary>The endpoint type is CONTROL.</summary>
        CONTROL = 0,

        /// <summary>The endpoint type is ISOCHRONOUS.</summary>
        ISOCHRONOUS = 1,

        /// <summary>The endpoint type is BULK.</summary>
        BULK = 2,

        /// <summary>The endpoint type is INTERRUPT.</summary>
        INTERRUPT = 3,

        /// <summary>The endpoint type bit-mask.</summary>
        MASK = 3,
    }
}
