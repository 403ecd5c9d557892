/*
 * Fixes the buffer sizes of the dongle link and writes command packets into a transmit buffer the
 * caller supplies. A Download packet carries the current parameter snapshot, and its header is
 * written last, once the body length is known. Any other command gets only a header, with the body
 * left as the caller filled it.
 */
using System;
using System.IO;
using DongleParameter;

namespace Protocol
{
    class VSA2017VirtualCOM
    {
        /// <summary>
        /// 2064 bytes: a 16-byte header (data starts at RxPacketBit.Data) plus four bytes for each
        /// of up to 512 points.
        /// </summary>
        public const int SingleRxBufferMaxSize = VSA2017.PointsMaxValue * 4 + 16;
        public const int RxBufferTotal = 4;
        public const int txBufferMaxSize = 1024;

        public enum CommandID { Download, SendCalibrationTable }
        public enum ControlID { AllParameter }
        public enum ErrorType { NoError, UnknowError, DongleNotOpen, RBW_Index_Error, Max2112_Lowpass_Filter_Register_Error }
        /// <summary>
        /// Byte offsets into a received packet; the data length is split into a low and a high
        /// byte.
        /// </summary>
        public enum RxPacketBit { IsPowerData = 12, RxDataLen_LowByte = 14, RxDataLen_HighByte = 15, Data = 16 }

        // Header: 0x55, the command ID, the control ID and the length of what follows, little-endian.
        // Download / AllParameter is followed by the parameters; a calibration table fills the rest
        // of the buffer from byte 6 on, as the caller wrote it.
        public static UInt16 Make_Command_Packet(TSADongleInfo _TSADongle, byte _commandID, UInt16 _controlID, ref byte[] txBuffer)
        {
            UInt16 packetSize = txBufferMaxSize;
            BinaryWriter writer = new BinaryWriter(new MemoryStream(txBuffer));
            if (_commandID == (byte)CommandID.Download)
            {
                VSA2017Parameter para = _TSADongle.VSA2017Para;
                // The body starts after the 6-byte header.
                writer.Seek(6, SeekOrigin.Begin);
                writer.Write(para.ptlMode);
                writer.Write(para.ptlTxPoints);
                writer.Write(para.ptlMainPeriod);
                writer.Write(para.ptlSampleBufferSize);
                writer.Write(para.ptlMax2112XTALDividerRegister);
                writer.Write(para.ptlMax2112LowpassFilterRegister);
                writer.Write(para.DongleWorkingMode);
                writer.Write(Convert.ToByte(para.RBWIndexOfPLL));
                writer.Write(para.StartFrequency);
                writer.Write(para.SpanFrequency);
                writer.Write(para.FrequencyOffset);
                // 6 + 36 bytes of fields = 42.
                packetSize = Convert.ToUInt16(writer.BaseStream.Position);
                writer.Seek(0, SeekOrigin.Begin);
            }
            writer.Write((byte)0x55);
            writer.Write(_commandID);
            // The control ID takes two bytes, so the header is 1 + 1 + 2 + 2 = 6 bytes. The length
            // excludes the header: 36 for Download and 1018 otherwise.
            writer.Write(_controlID);
            writer.Write(Convert.ToUInt16(packetSize - 6));
            return packetSize;
        }
    }
}
