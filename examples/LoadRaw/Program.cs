using System;
using ImageGear.Core;
using ImageGear.Formats;

namespace LoadRaw
{
	/// <summary>
	/// Does the host's part: starts the plug-in, then loads the file named on the command line
	/// through the first of the plug-in's filters that detects it and prints the page's size, depth
	/// and first samples. A filter whose detection throws does not recognise the file.
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.WriteLine("usage: LoadRaw <file>");
				return 2;
			}
			ImGearFileFilters filters = ImGearFileFormats.Filters;
			int first = filters.Count;
			try
			{
				ImGearCameraRawFormats.Initialize();
			}
			catch (Exception e)
			{
				Console.WriteLine("Initialize refused: " + e.Message);
				return 1;
			}
			using (ImageStream stream = ImageStream.FromFile(args[0]))
			{
				for (int i = first; i < filters.Count; i++)
				{
					FileFilter filter = filters[i];
					IGDetectData detectData = new IGDetectData();
					stream.Seek(0, StreamSeekOrigin.Begin);
					if (!Detects(filter, stream, ref detectData))
						continue;
					DecodeContext options = filter.CreateLoadOptions();
					FilterContext context = filter.ReadPageInfo(stream, 0, true, options, detectData, new ImGearLoadOptions());
					ImGearRasterPage page = filter.CreateSensorPage(context);
					page.DIB.AllocateImage();
					filter.DecodePage(page, stream, context);
					filter.ApplyCameraCorrection(page, context);
					Print(filter, page);
					return 0;
				}
			}
			Console.WriteLine("No filter recognises " + args[0]);
			return 1;
		}

		private static bool Detects(FileFilter filter, ImageStream stream, ref IGDetectData detectData)
		{
			try
			{
				return filter.DetectFormat(stream, ref detectData);
			}
			catch (Exception)
			{
				return false;
			}
		}

		private static void Print(FileFilter filter, ImGearRasterPage page)
		{
			ImGearDIB dib = page.DIB;
			Console.WriteLine("{0}: {1} x {2}, {3} channel(s) of {4} bits", filter.GetType().Name, dib.Width, dib.Height, dib.ChannelCount, dib.ChannelDepths[0]);
			ImGearArrayRef row = dib.GetRaster(0);
			int count = Math.Min(8, dib.Width * dib.ChannelCount);
			for (int i = 0; i < count; i++)
				Console.Write(Convert.ToInt32(row.Content.GetValue(row.Offset + i)) + " ");
			Console.WriteLine();
		}
	}
}
