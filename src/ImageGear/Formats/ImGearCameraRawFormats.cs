using ImageGear.Core;
using ImageGear.Formats;
using CameraRaw;
using App.Decoding;
using StringTables;
using Licensing;

namespace ImageGear.Formats
{
	/**************************************************************************
	*  This class is used to initialize the Camera RAW file formats that are
	* part of the 'ImageGear.Formats.CameraRaw' namespace/assembly.
	**************************************************************************/
	public sealed class ImGearCameraRawFormats
	{
		internal ImGearCameraRawFormats()
		{
		}

		/// <summary>
		/// Call this method to initialize the Camera RAW file formats that are 
		/// part of the 'ImageGear.Formats.CameraRaw' namespace/assembly.
		/// </summary>
		public static void Initialize()
		{
			// The licence check runs before any filter is added, so a failed verification leaves
			// both filter lists untouched.
			ImGearLicense.VerifyComponent(LicensedFeature.CameraRAW, StringPoolOne.DecodeEntry(1689761817));
			RegisterFormats(ImGearFileFormats.Filters);
			// Both the public and the internal filter lists get the same decoders, so each list
			// holds its own instances.
			RegisterFormats(ImGearFileFormats.GetInternalFilters());
		}

		/// <summary>
		/// Adds every Camera RAW decoder to the given list; calling this twice on one list adds
		/// each decoder twice.
		/// </summary>
		private static void RegisterFormats(ImGearFileFilters filters)
		{
			// Decoders are added in a fixed order, and their position in the list follows it.
			filters.Add(new CrwFormat());
			filters.Add(new RawSensorFormat());
			filters.Add(new RawCameraFormat());
			filters.Add(new RawStreamFormat());
			filters.Add(new CameraRawFormat());
			filters.Add(new KodakDcsFormat());
			filters.Add(new SonyRawFormat());
			filters.Add(new RawPreviewFormat());
			filters.Add(new MosFileFormat());
			filters.Add(new TiffRawFormat());
            filters.Add(new PhaseOneFormat());
			filters.Add(new CanonRawFormat());
			filters.Add(new HasselbladFormat());
			filters.Add(new RawPackedFormat());
			filters.Add(new RawBayerFormat());
			filters.Add(new RawLinearFormat());
			filters.Add(new CameraRawFormat2());
		}
	}
}
