namespace CameraRaw
{
	// Registered filters of which nothing says which files they read: each recognises no file.
	internal sealed class RawSensorFormat : CfaCatalog
	{
	}

	internal sealed class RawStreamFormat : CfaCatalog
	{
	}

	internal sealed class RawPreviewFormat : CfaCatalog
	{
	}

	internal sealed class RawPackedFormat : CfaCatalog
	{
	}

	internal sealed class RawBayerFormat : CfaCatalog
	{
	}

	internal sealed class RawLinearFormat : CfaCatalog
	{
	}
}
