/*
 * Decodes 9-byte TMCL reply frames and holds the numbers used to build and describe TMCL commands.
 * TmclReplyMessage takes a reply array and splits it into reply address, module address, status
 * and command number. It assembles bytes 4 to 7 into a 32-bit value, most significant byte first,
 * and compares the last byte with the byte sum of the first eight. TMCL supplies the frame length
 * checked there, plus command, type, motor and axis parameter numbers. Its lookups turn command
 * and status bytes into text; ToString uses the command lookup for logging.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;

namespace GalbeTor
{

    /// <summary>
    /// One decoded reply. Built with the parameterless constructor or with a null array, every
    /// field keeps its default and m_initialized stays false, so ToString reports that no data was
    /// processed.
    /// </summary>
    class TmclReplyMessage
    {
        byte                    m_replyAddress;
        byte                    m_moduleAddress;
        byte                    m_status;
        byte                    m_commandNumber;
        int                     m_value;
        byte                    m_checksum;
        /// <summary>
        /// True only when the wrapped byte sum of bytes 0 to 7 equals byte 8. A mismatch is traced
        /// but does not throw, so callers must read ChecksumResult themselves.
        /// </summary>
        bool                    m_checksumResult;
        /// <summary>
        /// Set only as the last step of parsing, after a frame of the right length has been read.
        /// </summary>
        bool m_initialized = false;



        public override string ToString()
        {
            string s = "No data processed.";
            if (m_initialized )
            {
                // A command byte with no case in GetCommandDescription prints as "???". The status
                // is printed as its raw number, not through GetReturnCodeDescription.
                string command = TMCL.Commands.GetCommandDescription(CommandNumber);
                
                s = string.Format("reply address: {0}, module address: {1}, status : {2}, cmd: {3}, value: {4}, checksum: 0x{5:X02}",
                    m_replyAddress, m_moduleAddress, m_status, command, m_value, m_checksum);
            }
            return s;
        }

        public TmclReplyMessage()
        {
            
        }

        /// <summary>
        /// Throws ArgumentException when the array is not exactly 9 bytes long. A null array gives
        /// an uninitialized object instead of an exception.
        /// </summary>
        public TmclReplyMessage(byte[] messageBytes)
        {
            ParsesBytesToValues(messageBytes);
        }

        void ParsesBytesToValues(byte[] messageBytes)
        {
            // Null is not an error here: the object keeps its default values and m_initialized
            // stays false.
            if (null == messageBytes)
            {
                return;
            }

            // Checked before any index is read, so a short array never reaches the byte reads
            // below.
            if (TMCL.BYTES_PER_REPLY_MESSAGE != messageBytes.Length)
            {
                // Bad input.
                string s = string.Format("Incorrect number of bytes for the array, {0} is correct.", TMCL.BYTES_PER_REPLY_MESSAGE);
                throw new System.ArgumentException(s, "messageBytes");
            }

            m_replyAddress = messageBytes[0];
            m_moduleAddress = messageBytes[1];
            m_status = messageBytes[2];
            m_commandNumber = messageBytes[3];

            // Bytes 4 to 7 form the value most significant byte first: 00 00 01 2C gives 0x12C =
            // 300. The shifts run in an int, so a leading byte of 0x80 or more gives a negative
            // value: FF FF FF FF gives -1.
            m_value = messageBytes[4];
            m_value = m_value << 8;
            m_value |= messageBytes[5];
            m_value = m_value << 8;
            m_value |= messageBytes[6];
            m_value = m_value << 8;
            m_value |= messageBytes[7];

            // Byte 8 is stored as received and is not part of the sum computed below.
            m_checksum = messageBytes[8];

            // calculate & compare checksum
            byte cs = 0;
            // Reset before comparing, so it only becomes true on an exact match.
            m_checksumResult = false;
            // The checksum is the sum of bytes 0 to 7, excluding the checksum byte itself. It is
            // kept in a byte, so in the default unchecked context it wraps modulo 256: 200 + 100
            // leaves 44.
            for (int i = 0; i < TMCL.BYTES_PER_REPLY_MESSAGE - 1; i++)
            {
                cs += messageBytes[i];                
            }

            if (cs == m_checksum)
            {
                m_checksumResult = true;
            }
            else
            {
                // On a mismatch the values parsed above are kept, and the object still counts as
                // initialized below.
                Trace.WriteLine(String.Format("Checksum failed: calculated = {0:X02}, rx = {1:X02}", cs, m_checksum));
            }

            m_initialized = true;
        }

        // getters
        public byte ReplyAddress
        {
            get { return m_replyAddress; }
        }
        public byte ModuleAddress
        {
            get { return m_moduleAddress; }
        }
        public byte Status
        {
            get { return m_status; }
        }
        public byte CommandNumber
        {
            get { return m_commandNumber; }
        }
        /// <summary>
        /// Signed value taken from bytes 4 to 7; see the parsing above for how the sign arises.
        /// </summary>
        public int Value
        {
            get { return m_value; }
        }
        public byte Checksum
        {
            get { return m_checksum; }
        }
        public bool ChecksumResult
        {
            get { return m_checksumResult; }
        }

    } // TmclReplyMessage class

   
    /// <summary>
    /// Protocol numbers as plain constants and as nested structs. The structs repeat the same
    /// values under other names, so either spelling gives the same byte.
    /// </summary>
    class TMCL
    {
        // Derived from more general TMCL regarding.... command encoding in 9-byte UART messages
        public const int BYTES_PER_SEND_MESSAGE = 9;
        public const int BYTES_PER_REPLY_MESSAGE = 9;

        /// <summary>
        /// ReferenceSearchCommand repeats these three values under its own names.
        /// </summary>
        public const Byte START_REFERENCE_SEARCH = 0x00;
        public const Byte STOP_REFERENCE_SEARCH = 0x01;
        public const Byte STATUS_REFERENCE_SEARCH = 0x02;

        /// <summary>
        /// PositioningType repeats ABS and REL, but has no entry for COORD.
        /// </summary>
        public const Byte ABS = 0;
        public const Byte REL = 1;
        public const Byte COORD = 2;

        /// <summary>
        /// Motor numbers 0 to 5 are each equal to their own suffix.
        /// </summary>
        public const Byte Motor0 = 0;
        public const Byte Motor1 = 1;
        public const Byte Motor2 = 2;
        public const Byte Motor3 = 3;
        public const Byte Motor4 = 4;
        public const Byte Motor5 = 5;

        /// <summary>
        /// Axis parameter numbers are not contiguous: they run 0 to 13, then jump to 135, so a
        /// number in between has no name in this class.
        /// </summary>
        public const Byte APNextPosition = 0;
        public const Byte APActualPosition = 1;
        public const Byte APNextVelocity = 2;
        public const Byte APActualVelocity = 3;
        public const Byte APMaxPositioningSpeed = 4;
        public const Byte APMaxAcceleration = 5;
        public const Byte APMaxCurrent = 6;
        public const Byte APStandbyCurrent = 7;
        public const Byte APTargetPosReached = 8;
        public const Byte APRefSwitchStatus = 9;
        public const Byte APRightLimitSwitchStatus = 10;
        public const Byte APLeftLimitSwitchStatus = 11;
        public const Byte APRightLimitSwitchDisable = 12;
        public const Byte APLeftLimitSwitchDisable = 13;
        public const Byte APActualAcceleration = 135;
        public const Byte APRampMode = 138;
        public const Byte APMicrostepResolution = 140;
        public const Byte APRefSwitchTolerance = 141;
        public const Byte APSnapshotPosition = 142;
        public const Byte APSoftStopFlag = 149;
        public const Byte APPositionLatchFlag = 151;
        public const Byte APRampDivisor = 153;
        public const Byte APPulseDivisor = 154;
        public const Byte APRefSearchMode = 193;
        public const Byte APRefSearchSpeed = 194;
        public const Byte APRefSwitchSpeed = 195;
        public const Byte APMixedDecay = 203;
        public const Byte APFreeWheeling = 204;
        public const Byte APStallguardThresholdLevel = 205;
        public const Byte APActualStallguardValue = 206;
        public const Byte APDriverErrorFlags = 208;
        public const Byte APEncoderPosition = 209;
        public const Byte APEncoderPredivAndFlags = 210;
        public const Byte APFullStepThreshold = 211;
        public const Byte APMaxEncoderDeviation = 212;
        public const Byte APGroupIndex = 213;

        public const Byte APVRefSearchOneSwitch = 0x01;
        public const Byte APVRefSearchTwoSwitches = 0x02;

        /// <summary>
        /// Only values 0 and 2 are named; 1 has no constant here.
        /// </summary>
        public const Byte APVRampModePosition = 0x00;
        public const Byte APVRampModeVelocity = 0x02;

        /// <summary>
        /// Each of these five values is a single bit (1, 2, 4, 8, 16), so they can be combined with
        /// OR: 0x01 | 0x04 gives 0x05.
        /// </summary>
        public const Byte APVEncoderAddOnCCW = 0x01;
        public const Byte APVEncoderAlwaysTriggerNull = 0x02;
        public const Byte APVEncoderClearEncoderOnNull = 0x04;
        public const Byte APVEncoderHoldValueOnNull = 0x08;
        public const Byte APVEncoderNullActiveHigh = 0x10;

        public const Byte GPEndPolaritySwitch = 0x4F;

        /// <summary>
        /// Most entries alias an AP constant of the same number; the three HOME entries, 197 to
        /// 199, have no AP counterpart.
        /// </summary>
        public struct MotionControlParameters
        {
            public const Byte ACTUAL_POSITION = APActualPosition;
            public const Byte MAX_POSITIONING_SPEED = APMaxPositioningSpeed;
            public const Byte MAX_ACCELERATION = APMaxAcceleration;
            public const Byte MAX_CURRENT = APMaxCurrent;
            public const Byte STANDBY_CURRENT = APStandbyCurrent;
            public const Byte MICROSTEP_RESOLUTION = APMicrostepResolution;
            public const Byte RAMP_DIVISOR = APRampDivisor;
            public const Byte PULSE_DIVISOR = APPulseDivisor;
            // The value sent with it is the search mode, e.g. 65.
            public const Byte RIGHT_SW_STOP_ONLY = APRefSearchMode;
            public const Byte REFERENCE_SEARCH_SPEED = APRefSearchSpeed;
            public const Byte REF_SWITCH_SPEED = APRefSwitchSpeed;
            // The reference search parameters end at 196 (end switch distance); these follow it.
            public const Byte HOME_REFERENCE_TYPE = 197;
            public const Byte HOME_USE_EITHER_SWITCHES = 198;
            public const Byte HOME_CLEAR_ACTUAL_POSITION_BEFORE_SEARCH = 199;
        }

        /// <summary>
        /// Same three numbers as START_REFERENCE_SEARCH, STOP_REFERENCE_SEARCH and
        /// STATUS_REFERENCE_SEARCH, which are 0, 1 and 2.
        /// </summary>
        public struct ReferenceSearchCommand
        {
            public const Byte START_REFERENCE_SEARCH = TMCL.START_REFERENCE_SEARCH;
            public const Byte STOP_REFERENCE_SEARCH = TMCL.STOP_REFERENCE_SEARCH;
            public const Byte REFERENCE_SEARCH_STATUS = STATUS_REFERENCE_SEARCH;
        }

        public struct PositioningType
        {
            public const Byte ABSOLUTE = ABS;
            public const Byte RELATIVE = REL;
        }

        /// <summary>
        /// Holds only the command numbers this code names. GetCommandDescription must gain a case
        /// for each new one, or that command logs as "???".
        /// </summary>
        public struct Commands
        {
            // Table 18.3 - Command Encoding (partial)
            public const Byte MST = 3;
            public const Byte MVP = 4;
            public const Byte SAP = 5;
            public const Byte GAP = 6;
            public const Byte SGP = 9;
            public const Byte RFS = 13;
            public const Byte WAIT = 27;
            public const Byte REQUEST_TARGET_POSITION_REACHED_EVENT = 138; // Controlled with SAP APTargetPosReached


            /// <summary>
            /// Maps a command byte to its constant name for logging. Anything not listed, including
            /// 7, 8 and 10 to 12, yields "???". A new command constant also needs a case here.
            /// </summary>
            public static string GetCommandDescription(Byte command)
            {
                // The default text, returned unless a case below matches.
                string s = "???";

                switch (command)
                {
                    case MST:
                        s = "MST"; break;
                    case MVP:
                        s = "MVP"; break;
                    case SAP:
                        s = "SAP"; break;
                    case GAP:
                        s = "GAP"; break;
                    case SGP:
                        s = "SGP"; break;
                    case RFS:
                        s = "RFS"; break;
                    case WAIT:
                        s = "WAIT"; break;
                    case REQUEST_TARGET_POSITION_REACHED_EVENT:
                        s = "REQUEST_TARGET_POSITION_REACHED_EVENT"; break;
                    case 7:
                    case 8:
                    case 10:
                    case 11:
                    case 12:
                    default:
                        break;
                }
                return s;
            }

            /// <summary>
            /// Turns a reply status byte, such as TmclReplyMessage.Status, into text. 100 and 101
            /// are the two success texts, 1 to 6 are errors, and any other byte gives "???".
            /// </summary>
            public static string GetReturnCodeDescription(Byte status)
            {
                string s = "???";

                switch (status)
                {
                    // Return Codes
                    case 100:
                        s = "Successfully executed, no error."; break;
                    case 101:
                        s = "Command loaded into TMCL program EEPROM."; break;
                    case 1:
                        s = "Wrong checksum."; break;
                    case 2:
                        s = "Invalid command."; break;
                    case 3:
                        s = "Wrong type."; break;
                    case 4:
                        s = "Invalid value."; break;
                    case 5:
                        s = "Configuration EEPROM locked."; break;
                    case 6:
                        s = "Command not available."; break;
                    default:
                        break;
                }

                return s;
            }

        } // struct Commands

    } // class TMCL
}
