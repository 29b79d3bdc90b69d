/*
 * Maps firmware file names to board information by their five-character SAP prefix, compared
 * without regard to case. GetFirmwareFromFilename gives the board type and
 * GetFirmwareBoardGenerationFromFilename gives the generation. GetUpdaterFromFilename picks an
 * updater name from the generation, except for two prefixes that have names of their own. The
 * board and generation tables list the same 17 prefixes, so a prefix added to one must also be
 * added to the other, or the two lookups disagree on which names are known. Any unlisted prefix
 * throws ArgumentException.
 */
using System;
using System.IO;

namespace LLEAPSimulatorUpdateService.Firmware
{
    public class FirmwareDefines
    {
        /// <summary>
        /// Gen1 covers SAP01 to SAP05 and SAP07, Gen2 covers SAP39 and SAP40, and Gen3 covers SAP50
        /// to SAP58; GetUpdaterFromFilename turns each into a parser name.
        /// </summary>
        public enum FirmwareBoardGeneration
        {
            Gen1,
            Gen2,
            Gen3
        }

        /// <summary>
        /// Each of these 17 values has exactly one prefix in GetFirmwareFromFilename.
        /// </summary>
        public enum FirmwareBoardType
        {
            BaseBoard,
            BaseBoardFFS,
            IVBoard,
            HeadBoard,
            LegBoard,
            ValveBoard,
            CompressorBoard,
            PulseBoard,
            SpO2LeftArm,
            SpO2RightArm,
            NiBPOscLeftArm,
            NiBPOscRightArm,
            ConvulsionLeftArm,
            ConvulsionRightArm,
            PulseLeftArm,
            PulseRightArm,
            HeadBoardPlus
        }

        /// <summary>
        /// Only the file name part is tested, so a full path works. Example: "fw\sap03_x.hex"
        /// becomes "sap03_x.hex", matches SAP03 ignoring case, and returns HeadBoard. All prefixes
        /// have the same length and none starts another, so the order of the checks does not change
        /// the result. A null name stays null after GetFileName and throws NullReferenceException
        /// at StartsWith.
        /// </summary>
        public static FirmwareBoardType GetFirmwareFromFilename(string filename)
        {
            string firmwarename = Path.GetFileName(filename);
            if (firmwarename.StartsWith("SAP01", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.BaseBoard;
            }
            if (firmwarename.StartsWith("SAP02", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.IVBoard;
            }
            if (firmwarename.StartsWith("SAP03", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.HeadBoard;
            }
            if (firmwarename.StartsWith("SAP04", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.ValveBoard;
            }
            if (firmwarename.StartsWith("SAP05", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.LegBoard;
            }
            if (firmwarename.StartsWith("SAP07", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.BaseBoardFFS;
            }
            if (firmwarename.StartsWith("SAP39", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.CompressorBoard;
            }
            if (firmwarename.StartsWith("SAP40", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.PulseBoard;
            }
            if (firmwarename.StartsWith("SAP50", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.SpO2LeftArm;
            }
            if (firmwarename.StartsWith("SAP51", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.SpO2RightArm;
            }
            if (firmwarename.StartsWith("SAP52", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.NiBPOscLeftArm;
            }
            if (firmwarename.StartsWith("SAP53", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.NiBPOscRightArm;
            }
            if (firmwarename.StartsWith("SAP54", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.ConvulsionLeftArm;
            }
            if (firmwarename.StartsWith("SAP55", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.ConvulsionRightArm;
            }
            if (firmwarename.StartsWith("SAP56", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.PulseLeftArm;
            }
            if (firmwarename.StartsWith("SAP57", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.PulseRightArm;
            }
            if (firmwarename.StartsWith("SAP58", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardType.HeadBoardPlus;
            }

            throw new ArgumentException("Unknown firmware type");
        }

        /// <summary>
        /// Unlike the other two methods, these first checks test the string as given. They match
        /// only when no directory part comes before the name. Example: "fw\SAP01.hex" skips them,
        /// is Gen1 in the switch, and gives "PIC24HexParser" rather than "BaseBoard".
        /// </summary>
        public static string GetUpdaterFromFilename(string filename)
        {        
            if (filename.StartsWith("SAP01", StringComparison.InvariantCultureIgnoreCase)) 
            {
                return "BaseBoard";
            }

            if (filename.StartsWith("SAP07", StringComparison.InvariantCultureIgnoreCase)) 
            {
                return "BaseBoardFFS";
            }

            // This default is what Gen3 keeps. Examples: SAP02 is Gen1 and gives "PIC24HexParser";
            // SAP39 is Gen2 and gives "STM32Gen1HexParser"; SAP50 is Gen3 and gives
            // "STM32Gen2HexParser". An unknown prefix throws from the generation lookup before any
            // name is returned.
            string updater = "STM32Gen2HexParser";

            switch (GetFirmwareBoardGenerationFromFilename(filename))
            {
                case FirmwareBoardGeneration.Gen1:
                    updater = "PIC24HexParser";
                    break;
                case FirmwareBoardGeneration.Gen2:
                    updater = "STM32Gen1HexParser";
                    break;
            }

            return updater;
        }

        /// <summary>
        /// Uses the same prefixes as GetFirmwareFromFilename, grouped by generation. The file name
        /// part is taken first, and an unlisted prefix throws ArgumentException.
        /// </summary>
        public static FirmwareBoardGeneration GetFirmwareBoardGenerationFromFilename(string filename)
        {
            string firmwarename = Path.GetFileName(filename);

            if (firmwarename.StartsWith("SAP01", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen1;
            }
            if (firmwarename.StartsWith("SAP02", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen1;
            }
            if (firmwarename.StartsWith("SAP03", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen1;
            }
            if (firmwarename.StartsWith("SAP04", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen1;
            }
            if (firmwarename.StartsWith("SAP05", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen1;
            }
            if (firmwarename.StartsWith("SAP07", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen1;
            }
            if (firmwarename.StartsWith("SAP39", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen2;
            }
            if (firmwarename.StartsWith("SAP40", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen2;
            }
            if (firmwarename.StartsWith("SAP50", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen3;
            }
            if (firmwarename.StartsWith("SAP51", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen3;
            }
            if (firmwarename.StartsWith("SAP52", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen3;
            }
            if (firmwarename.StartsWith("SAP53", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen3;
            }
            if (firmwarename.StartsWith("SAP54", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen3;
            }
            if (firmwarename.StartsWith("SAP55", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen3;
            }
            if (firmwarename.StartsWith("SAP56", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen3;
            }
            if (firmwarename.StartsWith("SAP57", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen3;
            }
            if (firmwarename.StartsWith("SAP58", StringComparison.InvariantCultureIgnoreCase))
            {
                return FirmwareBoardGeneration.Gen3;
            }

            throw new ArgumentException("Unknown firmware type");
        }
    }
}
