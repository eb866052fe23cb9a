/*
 * Maps a device's family and product ID pair to a display name, a minimum firmware version and a
 * small icon path. Each of the three methods uses the same two-level switch: family 0 is the host
 * application, family 93 is the JamMan line, and any other family throws
 * ArgumentOutOfRangeException. Within the JamMan family, products 2, 3 and 4 are known, and any
 * other product ID falls back to a default instead of throwing. DevicesRootTreeNode uses the
 * minimum version to decide whether a newly found device is listed or offered a firmware update.
 */
using System;

namespace Valvavel.Device.JamMan
{
    /// <summary>
    /// Utility class that provides mapping from device IDs to displayable names.
    /// </summary>
    public struct DeviceInfo
    {
        #region Constants

        private const uint HOST_FAMILY_ID = 0x00;
        /// <summary>
        /// JamMan product IDs below are only interpreted when the family ID equals this value.
        /// </summary>
        private const uint JAMMAN_FAMILY_ID = 93;
        private const uint JAMMAN_SOLO_PRODUCT_ID = 2;
        private const uint JAMMAN_STEREO_PRODUCT_ID = 3;
        private const uint JAMMAN_DELAY_PRODUCT_ID = 4;

        #endregion

        public static string GetName(uint familyID, uint productID)
        {
            switch ((UInt32)familyID)
            {
                case HOST_FAMILY_ID:
                    return "Host Application";
                case JAMMAN_FAMILY_ID:
                    switch ((UInt32)productID)
                    {
                        case JAMMAN_SOLO_PRODUCT_ID:
                            return "JamMan Solo";
                        case JAMMAN_STEREO_PRODUCT_ID:
                            return "JamMan Stereo";
                        case JAMMAN_DELAY_PRODUCT_ID:
                            return "JamMan Delay";
                        default:
                            // An unknown product in a known family is named rather than rejected,
                            // so new models still show up with a generic caption.
                            return "Unrecognized Device";
                    }
                default:
                    throw new ArgumentOutOfRangeException("Unsupported family ID: " + familyID); // Indicates lack of support in this version of software
            }
        }

        public static Version GetMinRequiredFirmwareVersion(uint familyID, uint productID)
        {
            // No version with non-negative components compares below 0.0, so returning it means no
            // firmware check can fail for that product.
            Version zeroVersion = new Version(0, 0);
            switch ((UInt32)familyID)
            {
                case HOST_FAMILY_ID:
                    // The host application requires at least 1.0.
                    return new Version(1, 0);
                case JAMMAN_FAMILY_ID:
                    switch ((UInt32)productID)
                    {
                        case JAMMAN_SOLO_PRODUCT_ID:
                            return new Version(1, 0, 0, 2);
                        case JAMMAN_STEREO_PRODUCT_ID:
                            return zeroVersion;
                        case JAMMAN_DELAY_PRODUCT_ID:
                            return zeroVersion;
                        default:
                            return zeroVersion;
                    }
                default:
                    throw new ArgumentOutOfRangeException("Unsupported family ID: " + familyID); // Indicates lack of support in this version of software
            }
        }

        public static string GetImageSource(uint familyID, uint productID)
        {
            switch ((UInt32)familyID)
            {
                case HOST_FAMILY_ID:
                    // The host has no icon, so callers must tolerate a null path.
                    return null;
                case JAMMAN_FAMILY_ID:
                    switch ((UInt32)productID)
                    {
                        case JAMMAN_SOLO_PRODUCT_ID:
                            return "/Graphics/Small/JamMan3.png"; // JamMan solo device
                        case JAMMAN_STEREO_PRODUCT_ID:
                            return "/Graphics/Small/JamMan2.png"; // JamMan stereo device
                        case JAMMAN_DELAY_PRODUCT_ID:
                            return "/Graphics/Small/JamMan1.png"; // JamMan delay device
                        default:
                            // Unknown JamMan products reuse the Solo icon.
                            return "/Graphics/Small/JamMan3.png";
                    }
                default:
                    throw new ArgumentOutOfRangeException("Unsupported family ID: " + familyID); // Indicates lack of support in this version of software
            }
        }
    }
}
