using System;
using System.Collections.Generic;

namespace ObbeNia.MiroTra
{
    public static class IxnemexInfoDefs
    {
        #region Key values for protocol values
        /// <summary>
        ///     Text value. Copyright.
        /// </summary>
        public const UInt16 KeyValCopyright = 0;

        /// <summary>
        ///     Text value. Comments.
        /// </summary>
        public const UInt16 KeyValComment = 1;

        /// <summary>
        ///     Text value. Item number.
        /// </summary>
        public const UInt16 KeyValItemNo = 2;

        /// <summary>
        ///     Text value. Customer number.
        /// </summary>
        public const UInt16 KeyValCustomer = 4;

        /// <summary>
        ///     Text value. Title of what device does.
        /// </summary>
        public const UInt16 KeyValTitle = 5;

        /// <summary>
        ///     Text value. Software version.
        /// </summary>
        public const UInt16 KeyValSWVer = 6;

        /// <summary>
        ///     Text value. Compile date for software in device.
        /// </summary>
        public const UInt16 KeyValCompileDate = 7;

        /// <summary>
        ///     Text value. Database Backup version.
        /// </summary>
        public const UInt16 KeyValDBBackupVer = 8;

        /// <summary>
        ///     Text value. Database Definition version.
        /// </summary>
        public const UInt16 KeyValDBDefinition = 9;

        /// <summary>
        ///     Text value. Hardware version.
        /// </summary>
        public const UInt16 KeyValHW = 10;

        /// <summary>
        ///     Soft feature certificate.
        /// </summary>
        public const UInt16 KeyValSoftFeatures = 20;

        /// <summary>
        ///     Product application.
        /// </summary>
        public const UInt16 KeyValProductApplication = 30;

        /// <summary>
        ///     Returns the text description for a specific key value.
        /// </summary>
        public static string GetKeyText(UInt16 keyValue)
        {
            // Unknown keys fall back to their decimal number, so a caller always gets a printable
            // label, never null.
            switch (keyValue)
            {
                case KeyValCopyright: return "Copyright";
                case KeyValComment: return "Comment";
                case KeyValItemNo: return "ItemNo";
                case KeyValCustomer: return "Customer";
                case KeyValTitle: return "Title";
                case KeyValSWVer: return "SW version";
                case KeyValCompileDate: return "Compiled";
                case KeyValDBBackupVer: return "DB Backup ver.";
                case KeyValDBDefinition: return "DB def.";
                case KeyValHW: return "HW";
                case KeyValSoftFeatures: return "Soft features";
                case KeyValProductApplication: return "Product application";
                default: return keyValue.ToString();
            }
        }
        #endregion Key values for protocol values

        #region Soft feature bits, used with the KeyValSoftFeatures key value.

        /// <summary>
        /// The values are single bits and are combined with bitwise OR, so a device reports several
        /// features in one UInt32.
        /// </summary>
        [Flags]
        public enum SoftFeatures : UInt32
        {
            /// <summary>
            /// Zero means no features. Code that tests a flag with HasFlag always sees None as set,
            /// so test real bits only.
            /// </summary>
            None             = 0,
            /// <summary>
            ///     If this bit is set the device believes parameters could change spontaniously and no caching may be done.
            /// </summary>
            Statics          = 1 << 0,

            /// <summary>
            ///     If this bit is set the device supports Upload2/Download2 commands (command multiplexing).
            /// </summary>
            Upload2          = 1 << 1,

            /// <summary>
            ///     If this bit is set the device supports new baudrate after an Upload2 command succeded.
            /// </summary>
            BaudrateSwitch   = 1 << 2,

            /// <summary>
            ///     If this is set the device fully uses the available frame space.
            /// </summary>
            FullBuffer       = 1 << 3,

            /// <summary>
            ///     Datalog
            /// </summary>
            Datalog          = 1 << 4,

            /// <summary>
            ///     Access Level
            /// </summary>
            AccessLevel      = 1 << 5,

            /// <summary>
            ///     File Upload
            /// </summary>
            FileUpload       = 1 << 6,

            /// <summary>
            ///     File Download
            /// </summary>
            FileDownload     = 1 << 7,

            /// <summary>
            ///     For transfer of fe. binary jobs while file transfer.
            /// </summary>
            ParamXfer        = 1 << 8,

            /// <summary>
            ///     File Delete
            /// </summary>
            FileDelete       = 1 << 9,

            /// <summary>
            ///     File Listing
            /// </summary>
            FileList         = 1 << 10,

            /// <summary>
            ///     Slave Nack on error/busy
            /// </summary>
            SlaveNackOnErrBusy = 1 << 11,

            // Extended Length - bit0 must be set, bit1 gives option for 512+256
            /// <summary>
            ///     Extended Length - bit0 must be set then not set gives 256 bytes accepted.
            /// </summary>
            ExtLengthBit0        = 1 << 12,   // LSB

            /// <summary>
            ///     Extended Length - bit0 must be set, bit1 gives option for 512+256
            /// </summary>
            ExtLengthBit1        = 1 << 13,

            /// <summary>
            ///     Extended Length - bit0 must be set, bit1 gives option for 512+256
            /// </summary>
            ExtLengthBit2        = 1 << 14,

            /// <summary>
            ///     Extended Length - bit0 must be set, bit1 gives option for 512+256
            /// </summary>
            ExtLengthBit3        = 1 << 15,   // MSB
            /// <summary>
            ///     Support for bigger file sizes
            /// </summary>
            ExtLengthFullSupport = 1 << 16,
        }
        #endregion Soft feature bits, used with the KeyValSoftFeatures key value.

        /// <summary>
        ///     Returns the description of a soft feature
        /// </summary>
        /// <param name="softFeature"></param>
        /// <returns></returns>
        public static string GetSoftFeatureText(SoftFeatures softFeature)
        {
            // Only exact single-bit values match. A combined value, the ExtLength bits or
            // ExtLengthFullSupport falls through and gets an empty string.
            if (softFeature == SoftFeatures.Statics)
            {
                return "Statics";
            }
            else if (softFeature == SoftFeatures.Upload2)
            {
                return "Fast download";
            }
            else if (softFeature == SoftFeatures.BaudrateSwitch)
            {
                return "Baudrate switching";
            }
            else if (softFeature == SoftFeatures.FullBuffer)
            {
                return "Full buffer use";
            }
            else if (softFeature == SoftFeatures.Datalog)
            {
                return "Datalog";
            }
            else if (softFeature == SoftFeatures.AccessLevel)
            {
                return "AccessLevels";
            }
            else if (softFeature == SoftFeatures.FileUpload)
            {
                return "File upload";
            }
            else if (softFeature == SoftFeatures.FileDownload)
            {
                return "File download";
            }
            else if (softFeature == SoftFeatures.ParamXfer)
            {
                return "Param exchange during file transfer";
            }
            else if (softFeature == SoftFeatures.FileDelete)
            {
                return "File delete";
            }
            else if (softFeature == SoftFeatures.FileList)
            {
                return "File listing";
            }
            else if (softFeature == SoftFeatures.SlaveNackOnErrBusy)
            {
                return "Slave Nack on error/busy";
            }
            // An empty result means "no label". GetSoftFeatureItems still adds that empty label
            // when includeNonFlagged is true.
            return string.Empty;
        }

        /// <summary>
        ///     Returns the length this device can receive. Based on the ExtendedLengthSupported.
        /// </summary>
        /// <param name="softFeatures"></param>
        /// <returns></returns>
        public static int ExtendedLengthSupported(SoftFeatures softFeatures)
        {
            // The four ExtLength bits are summed as a bit field scaled by 256. For example, Bit0
            // and Bit1 set gives 256 + 512 = 768, and all four give 3840. With no bits set the
            // result is 0.
            int len = 0;

            if (softFeatures.HasFlag(SoftFeatures.ExtLengthBit0))
                len += 256;

            if (softFeatures.HasFlag(SoftFeatures.ExtLengthBit1))
                len += 512;

            if (softFeatures.HasFlag(SoftFeatures.ExtLengthBit2))
                len += 1024;

            if (softFeatures.HasFlag(SoftFeatures.ExtLengthBit3))
                len += 2048;

            return len;
        }

        /// <summary>
        ///     Returns a bool indicating wether bit 16 in SoftFeatures is set.
        /// </summary>
        /// <param name="softFeatures"></param>
        /// <returns></returns>
        public static bool ExtendedLengthFullSupport(SoftFeatures softFeatures)
        {
            return softFeatures.HasFlag(SoftFeatures.ExtLengthFullSupport);
        }

        /// <summary>
        ///     Returns all feature descriptions and their enabled/disabled state.
        /// </summary>
        /// <param name="softFeatures"></param>
        /// <param name="includeNonFlagged"></param>
        /// <returns></returns>
        public static IEnumerable<ValueTuple<string, bool>> GetSoftFeatureItems(SoftFeatures softFeatures, bool includeNonFlagged)
        {
            // The test is exact on every bit of flagValue. Called with a single bit, it says
            // whether that bit is set.
            bool HasFeature (uint flagValue) => ((uint)softFeatures & flagValue) == flagValue;

            var list = new List<(string description, bool value)>();

            // This walks all 32 bit positions. The shift pushes the top bit out to zero, which
            // ends the loop after 1u << 31.
            for (uint bit = 1; bit != 0; bit <<= 1)
            {
                string descriptionString = null;
                // With includeNonFlagged every defined feature is listed together with its state.
                // Otherwise only the bits that are set are listed.
                if (includeNonFlagged || HasFeature(bit))
                {
                    // Undefined bits get a generic label only when listing set bits, so bits the
                    // enum does not know are still shown. In the full listing they are skipped.
                    if (Enum.IsDefined(typeof(SoftFeatures), bit))
                        descriptionString = GetSoftFeatureText((SoftFeatures) bit);
                    else if (!includeNonFlagged)
                        descriptionString = $"SoftFeature {bit}";

                    // A null description means an undefined bit in the full listing, and those are
                    // left out.
                    if (descriptionString != null)
                        list.Add((descriptionString, HasFeature(bit)));
                }
            }

            return list;
        }
    }
}
