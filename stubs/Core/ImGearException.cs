// Stand-in for the host imaging library: the library's exception and its error codes.
using System;

namespace ImageGear.Core
{
    public enum ImGearErrorCodes
    {
        InvalidFormattedData = 3,
        InvalidFormat = 10,
        NotSupported = 11,
        NotSupportedDecoding = 12,
        NotSupportedFormat = 13,
        FORMAT_NOT_DETECTED = 14,
        WrongParameter = 15,
        NotLicensed = 16
    }

    public class ImGearException : Exception
    {
        public ImGearException(ImGearErrorCodes errorCode, string message)
            : base(string.IsNullOrEmpty(message) ? errorCode.ToString() : errorCode + ": " + message)
        {
            ErrorCode = errorCode;
        }

        public ImGearErrorCodes ErrorCode { get; }

        /// <summary>Always throws an ImGearException carrying the code.</summary>
        public static void ThrowError(ImGearErrorCodes errorCode)
        {
            throw new ImGearException(errorCode, null);
        }

        /// <summary>Always throws an ImGearException carrying the code and the message.</summary>
        public static void ThrowError(ImGearErrorCodes errorCode, string message)
        {
            throw new ImGearException(errorCode, message);
        }
    }
}
