namespace App.Decoding
{
    using CameraRaw;

    /// <summary>
    /// Settings of the Olympus and Panasonic bodies; no filter of this plug-in creates them.
    /// </summary>
    internal abstract class RawImage : CfaCatalog.CameraMetadata
    {
        public abstract bool ႠႳ();
    }

    /// <summary>
    /// Settings of the Nikon bodies; no filter of this plug-in creates them.
    /// </summary>
    internal abstract class SampledImage : CfaCatalog.CameraMetadata
    {
        public CfaCatalog.CompressionMode Compression;

        public abstract bool ႼႠ();

        public abstract bool IsInterlaced();
    }
}
