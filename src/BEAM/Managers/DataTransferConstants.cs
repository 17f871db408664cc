/*
 * Byte codes shared by the transfer code: command bytes, a 56-byte segment payload size, and
 * content-type codes for single image, slideshow and GIF. They are mutable static fields, not
 * constants.
 */
namespace BEAM.Managers
{
    public static class DataTransferConstants
    {
        public static byte D = 0x44;
        public static byte StartTransferCommand = 0x01;
        public static byte StartSegmentCommand = 0x02;
        public static byte endSegmentCommand = 0x03;
        public static byte VerifyRegionCommand = 0x04;
        public static byte EndTransferCommand = 0x05;
        public static byte DTCTransferRequestCommand = 0x06;
        public static int SegmentDataSize = 56;
      
        //Content types
        public static byte SINGLE = 0x01;
        public static byte SLIDESHOW = 0x02;
        public static byte GIF = 0x03;
    }
}
