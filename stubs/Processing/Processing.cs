// Stand-in for the host imaging library: the image processing calls used after decoding.
using System;
using System.Collections.Generic;
using ImageGear.Core;

namespace ImageGear.Processing
{
    public enum ImGearRotationModes
    {
        /// <summary>The canvas grows to hold the whole rotated image.</summary>
        Expand = 0
    }

    /// <summary>Progress sink of a long operation.</summary>
    public class OperationProgress
    {
    }

    /// <summary>A black-level pattern repeated over the image, plus per-column and per-row deltas.</summary>
    public class BlackLevelData
    {
        public int[,] Pattern;
        public int[] DeltaH;
        public int[] DeltaV;
    }

    /// <summary>
    /// Sample access shared by the calls below: short[] rasters hold 16-bit samples read as
    /// unsigned, byte[] rasters 8-bit ones; results are rounded and clamped to the channel's range.
    /// </summary>
    internal static class Samples
    {
        public static int Get(Array content, int index)
        {
            short[] shorts = content as short[];
            if (shorts != null)
                return (ushort)shorts[index];
            return ((byte[])content)[index];
        }

        public static void Set(Array content, int index, double value, int depth)
        {
            int clamped = (int)Math.Max(0, Math.Min(Ⴃ.ႷႷ(depth), Math.Round(value)));
            short[] shorts = content as short[];
            if (shorts != null)
                shorts[index] = (short)clamped;
            else
                ((byte[])content)[index] = (byte)clamped;
        }

        /// <summary>A new DIB of the size and colour space with zeroed pixels and the source's properties.</summary>
        public static DibBuffer NewDib(ImGearDIB source, int width, int height, ImGearColorSpace colorSpace, int[] channelDepths)
        {
            DibBuffer target = new DibBuffer(width, height, colorSpace, channelDepths, true);
            ImGearDIB.CopyProperties(target, source);
            return target;
        }

        public static int[] Repeat(int depth, int count)
        {
            int[] depths = new int[count];
            ArrayHelper.Fill(depths, depth);
            return depths;
        }

        /// <summary>The product of two matrices.</summary>
        public static double[,] Multiply(double[,] left, double[,] right)
        {
            double[,] result = new double[left.GetLength(0), right.GetLength(1)];
            for (int i = 0; i < left.GetLength(0); i++)
                for (int j = 0; j < right.GetLength(1); j++)
                    for (int k = 0; k < left.GetLength(1); k++)
                        result[i, j] += left[i, k] * right[k, j];
            return result;
        }

        /// <summary>
        /// The inverse of an n x 3 XYZ-to-camera matrix as camera-to-XYZ, 3 x n: the plain inverse
        /// for three camera colours, the least-squares one, (MᵀM)⁻¹Mᵀ, for more.
        /// </summary>
        public static double[,] PseudoInverse(double[,] matrix)
        {
            int rows = matrix.GetLength(0);
            double[,] transposed = new double[3, rows];
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < 3; j++)
                    transposed[j, i] = matrix[i, j];
            double[,] m = Multiply(transposed, matrix);
            double det = m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
                       - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
                       + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
            double[,] inverse = new double[3, 3];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    // cofactor of m[j, i], divided by the determinant
                    int r0 = (j + 1) % 3, r1 = (j + 2) % 3, c0 = (i + 1) % 3, c1 = (i + 2) % 3;
                    inverse[i, j] = (m[r0, c0] * m[r1, c1] - m[r0, c1] * m[r1, c0]) / det;
                }
            return Multiply(inverse, transposed);
        }

        /// <summary>The XYZ of a white point given as xy, scaled to Y = 1.</summary>
        public static double[] WhiteXYZ(ImGearDoublePoint whitePoint)
        {
            return new double[] { whitePoint.X / whitePoint.Y, 1.0, (1.0 - whitePoint.X - whitePoint.Y) / whitePoint.Y };
        }
    }

    public static class ImGearRasterProcessing
    {
        /// <summary>
        /// Converts the page to the given channel depths (one per existing channel). The samples
        /// keep their values, clamped to the new range; the callers pass true.
        /// </summary>
        public static void ChangeChannelDepths(ImGearRasterPage page, int[] channelDepths, bool keepValues)
        {
            ImGearDIB source = page.DIB;
            DibBuffer target = Samples.NewDib(source, source.Width, source.Height, source.ColorSpace, channelDepths);
            int channels = source.ChannelCount;
            for (int row = 0; row < source.Height; row++)
            {
                ImGearArrayRef from = source.GetRaster(row);
                ImGearArrayRef to = target.GetRaster(row);
                for (int i = 0; i < source.Width * channels; i++)
                    Samples.Set(to.Content, to.Offset + i, Samples.Get(from.Content, from.Offset + i), channelDepths[i % channels]);
            }
            page.ReplaceDIB(target);
        }

        /// <summary>
        /// Multiplies every sample by the factor, rounded and clamped to its channel's range. The
        /// two trailing arguments are 0 and 1 at every call.
        /// </summary>
        public static void AdjustContrast(ImGearRasterPage page, double factor, int first, int second)
        {
            ImGearDIB dib = page.DIB;
            int channels = dib.ChannelCount;
            for (int row = 0; row < dib.Height; row++)
            {
                ImGearArrayRef raster = dib.GetRaster(row);
                for (int i = 0; i < dib.Width * channels; i++)
                    Samples.Set(raster.Content, raster.Offset + i, Samples.Get(raster.Content, raster.Offset + i) * factor, dib.ChannelDepths[i % channels]);
            }
        }

        /// <summary>
        /// Applies the matrix (target channels x source channels) to every pixel and sets the
        /// target colour space; the target channels take the depth of the first source channel.
        /// </summary>
        public static void ConvertColorSpace(ImGearRasterPage page, ImGearColorSpace colorSpace, double[,] matrix)
        {
            ImGearDIB source = page.DIB;
            int sourceChannels = source.ChannelCount;
            int targetChannels = matrix.GetLength(0);
            int depth = source.ChannelDepths[0];
            DibBuffer target = Samples.NewDib(source, source.Width, source.Height, colorSpace, Samples.Repeat(depth, targetChannels));
            for (int row = 0; row < source.Height; row++)
            {
                ImGearArrayRef from = source.GetRaster(row);
                ImGearArrayRef to = target.GetRaster(row);
                for (int x = 0; x < source.Width; x++)
                {
                    for (int t = 0; t < targetChannels; t++)
                    {
                        double value = 0;
                        for (int s = 0; s < sourceChannels; s++)
                            value += matrix[t, s] * Samples.Get(from.Content, from.Offset + x * sourceChannels + s);
                        Samples.Set(to.Content, to.Offset + x * targetChannels + t, value, depth);
                    }
                }
            }
            page.ReplaceDIB(target);
        }

        /// <summary>Replaces each sample of channel c by the entry of table c.</summary>
        public static void TransformWithLUT(ImGearRasterPage page, ImGearMultichannelLUT lut)
        {
            ImGearDIB dib = page.DIB;
            int channels = dib.ChannelCount;
            for (int row = 0; row < dib.Height; row++)
            {
                ImGearArrayRef raster = dib.GetRaster(row);
                for (int i = 0; i < dib.Width * channels; i++)
                {
                    int[] values = lut[i % channels].Values;
                    Samples.Set(raster.Content, raster.Offset + i, values[Samples.Get(raster.Content, raster.Offset + i)], dib.ChannelDepths[i % channels]);
                }
            }
        }
    }

    public static class ImGearProcessing
    {
        /// <summary>
        /// Rotates the page by the angle in degrees, clockwise as seen on screen, about its centre
        /// into a canvas that holds the whole result; each target pixel takes the nearest source
        /// pixel, and the corners outside the source are zero.
        /// </summary>
        public static void Rotate(ImGearRasterPage page, double angle, ImGearRotationModes mode, object options)
        {
            ImGearDIB source = page.DIB;
            double radians = angle * Math.PI / 180.0;
            double cos = Math.Cos(radians), sin = Math.Sin(radians);
            int width = (int)Math.Ceiling(Math.Abs(source.Width * cos) + Math.Abs(source.Height * sin) - 1e-9);
            int height = (int)Math.Ceiling(Math.Abs(source.Width * sin) + Math.Abs(source.Height * cos) - 1e-9);
            DibBuffer target = Samples.NewDib(source, width, height, source.ColorSpace, source.ChannelDepths);
            int channels = source.ChannelCount;
            for (int y = 0; y < height; y++)
            {
                ImGearArrayRef to = target.GetRaster(y);
                for (int x = 0; x < width; x++)
                {
                    double dx = x + 0.5 - width / 2.0, dy = y + 0.5 - height / 2.0;
                    int sx = (int)Math.Floor(dx * cos + dy * sin + source.Width / 2.0);
                    int sy = (int)Math.Floor(-dx * sin + dy * cos + source.Height / 2.0);
                    if (sx < 0 || sy < 0 || sx >= source.Width || sy >= source.Height)
                        continue;
                    ImGearArrayRef from = source.GetRaster(sy);
                    Array.Copy(from.Content, from.Offset + sx * channels, to.Content, to.Offset + x * channels, channels);
                }
            }
            page.ReplaceDIB(target);
        }

        /// <summary>Keeps the rectangle of the size whose top-left corner is (left, top).</summary>
        public static void Crop(ImGearRasterPage page, int left, int top, int width, int height)
        {
            ImGearDIB source = page.DIB;
            DibBuffer target = Samples.NewDib(source, width, height, source.ColorSpace, source.ChannelDepths);
            int channels = source.ChannelCount;
            for (int y = 0; y < height; y++)
            {
                ImGearArrayRef from = source.GetRaster(top + y);
                ImGearArrayRef to = target.GetRaster(y);
                Array.Copy(from.Content, from.Offset + left * channels, to.Content, to.Offset, width * channels);
            }
            page.ReplaceDIB(target);
        }
    }

    public static class ImGearCameraRawProcessing
    {
        /// <summary>The XYZ of the D65 white, the white of sRGB.</summary>
        private static readonly double[] D65 = { 0.95047, 1.0, 1.08883 };

        /// <summary>XYZ (D65) to linear sRGB.</summary>
        private static readonly double[,] XYZToSRGB =
        {
            { 3.2404542, -1.5371385, -0.4985314 },
            { -0.9692660, 1.8760108, 0.0415560 },
            { 0.0556434, -0.2040259, 1.0572252 }
        };

        /// <summary>
        /// Subtracts the black level inside the area (Right and Bottom excluded), clamping at 0:
        /// the pattern repeats from the page's top-left corner, as the plug-in measures it, and
        /// the deltas, when given, are per column and per row of the area.
        /// </summary>
        public static void ႤႣ(ImGearRasterPage page, BlackLevelData blackLevel, ImGearRectangle area)
        {
            ImGearDIB dib = page.DIB;
            int channels = dib.ChannelCount;
            for (int y = area.Top; y < area.Bottom; y++)
            {
                ImGearArrayRef raster = dib.GetRaster(y);
                for (int x = area.Left; x < area.Right; x++)
                {
                    double black = 0;
                    if (blackLevel.Pattern != null)
                        black += blackLevel.Pattern[y % blackLevel.Pattern.GetLength(0), x % blackLevel.Pattern.GetLength(1)];
                    if (blackLevel.DeltaH != null)
                        black += blackLevel.DeltaH[x - area.Left];
                    if (blackLevel.DeltaV != null)
                        black += blackLevel.DeltaV[y - area.Top];
                    for (int c = 0; c < channels; c++)
                    {
                        int index = raster.Offset + x * channels + c;
                        Samples.Set(raster.Content, index, Samples.Get(raster.Content, index) - black, dib.ChannelDepths[c]);
                    }
                }
            }
        }

        /// <summary>
        /// The xy chromaticity of the camera neutral, taken to XYZ through the first matrix; the
        /// plainest form leaves the second matrix and the illuminants aside.
        /// </summary>
        public static ImGearDoublePoint CalculateWhitePoint(double[,] xyzToCamera1, ImGearIlluminant illuminant1, double[,] xyzToCamera2, ImGearIlluminant illuminant2, double[] neutral)
        {
            double[,] cameraToXyz = Samples.PseudoInverse(xyzToCamera1);
            double[] xyz = new double[3];
            for (int i = 0; i < 3; i++)
                for (int c = 0; c < neutral.Length; c++)
                    xyz[i] += cameraToXyz[i, c] * neutral[c];
            double sum = xyz[0] + xyz[1] + xyz[2];
            return new ImGearDoublePoint(xyz[0] / sum, xyz[1] / sum);
        }

        /// <summary>
        /// Camera to linear sRGB (3 x camera colours) through the first matrix: camera to XYZ,
        /// the white point scaled per XYZ component onto D65, then XYZ to sRGB. The camera
        /// response to the white, scaled so its largest colour is 1, comes out as (1, 1, 1).
        /// </summary>
        public static double[,] CalculateCameraToRGBMatrix(double[,] xyzToCamera1, ImGearIlluminant illuminant1, double[,] xyzToCamera2, ImGearIlluminant illuminant2, ImGearDoublePoint whitePoint)
        {
            double[] white = Samples.WhiteXYZ(whitePoint);
            double cameraWhite = 0;
            for (int c = 0; c < xyzToCamera1.GetLength(0); c++)
                cameraWhite = Math.Max(cameraWhite, xyzToCamera1[c, 0] * white[0] + xyzToCamera1[c, 1] * white[1] + xyzToCamera1[c, 2] * white[2]);
            double[,] adapt = new double[3, 3];
            for (int i = 0; i < 3; i++)
                adapt[i, i] = D65[i] / white[i] * cameraWhite;
            return Samples.Multiply(Samples.Multiply(XYZToSRGB, adapt), Samples.PseudoInverse(xyzToCamera1));
        }

        /// <summary>
        /// The tone curve over the bits' range: the exposure in stops multiplies the input, and
        /// shadows, a percentage of the range, is cut to black with the rest stretched back to
        /// the full range.
        /// </summary>
        public static ImGearLUT BuildToneLUT(int bits, double shadows, double exposure)
        {
            int max = (int)Ⴃ.ႷႷ(bits);
            double gain = Math.Pow(2.0, exposure);
            double black = max * shadows / 100.0;
            int[] values = new int[max + 1];
            for (int i = 0; i <= max; i++)
                values[i] = (int)Math.Max(0, Math.Min(max, Math.Round((i * gain - black) * max / (max - black))));
            return new ImGearLUT(values);
        }

        /// <summary>The sRGB transfer curve over the bits' range.</summary>
        public static ImGearLUT BuildSRGBGammaLUT(int bits)
        {
            int max = (int)Ⴃ.ႷႷ(bits);
            int[] values = new int[max + 1];
            for (int i = 0; i <= max; i++)
            {
                double linear = i / (double)max;
                double encoded = linear <= 0.0031308 ? 12.92 * linear : 1.055 * Math.Pow(linear, 1 / 2.4) - 0.055;
                values[i] = (int)Math.Round(encoded * max);
            }
            return new ImGearLUT(values);
        }
    }

    public static class CfaInterpolator
    {
        /// <summary>
        /// Demosaics the 16-bit CFA page inside the area (Right and Bottom excluded) into a page of
        /// the area's size with one 16-bit channel per colour of the pattern, in the order of the
        /// colour codes: a red, green and blue pattern gives an RGB page; other patterns keep the
        /// page's colour space until ConvertColorSpace. The pattern repeats from the page's
        /// top-left corner. Bilinear: a pixel keeps its own colour and takes each other colour as
        /// the rounded mean of that colour's pixels in the 3 x 3 square around it inside the area,
        /// widened step by step where the square holds none. The threshold is not used by this
        /// plain form.
        /// </summary>
        public static void Ⴅ(ImGearRasterPage page, ImGearRectangle area, ImGearCFAColor[,] pattern, int threshold, OperationProgress progress)
        {
            ImGearDIB source = page.DIB;
            int rows = pattern.GetLength(0), columns = pattern.GetLength(1);
            SortedSet<ImGearCFAColor> colors = new SortedSet<ImGearCFAColor>();
            foreach (ImGearCFAColor color in pattern)
                colors.Add(color);
            List<ImGearCFAColor> order = new List<ImGearCFAColor>(colors);
            int[,] plane = new int[rows, columns];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                    plane[r, c] = order.IndexOf(pattern[r, c]);

            int planes = order.Count;
            int width = area.Right - area.Left, height = area.Bottom - area.Top;
            ImGearColorSpace colorSpace = planes == 3 ? new ImGearColorSpace(ImGearColorSpaceIDs.Rgb) : source.ColorSpace;
            DibBuffer target = Samples.NewDib(source, width, height, colorSpace, Samples.Repeat(source.ChannelDepths[0], planes));
            long[] sums = new long[planes];
            int[] counts = new int[planes];
            // The CFA page is 16-bit here: one short per pixel, all rows in one array.
            short[] samples = (short[])source.GetRaster(0).Content;
            short[] result = (short[])target.GetRaster(0).Content;
            int[] offsets = new int[source.Height];
            for (int y = 0; y < source.Height; y++)
                offsets[y] = source.GetRaster(y).Offset;
            for (int y = area.Top; y < area.Bottom; y++)
            {
                int at = target.GetRaster(y - area.Top).Offset;
                for (int x = area.Left; x < area.Right; x++, at += planes)
                {
                    int found = 0;
                    for (int radius = 1; found < planes && radius <= Math.Max(width, height); radius++)
                    {
                        Array.Clear(sums, 0, planes);
                        Array.Clear(counts, 0, planes);
                        for (int ny = Math.Max(area.Top, y - radius); ny <= Math.Min(area.Bottom - 1, y + radius); ny++)
                        {
                            int offset = offsets[ny];
                            for (int nx = Math.Max(area.Left, x - radius); nx <= Math.Min(area.Right - 1, x + radius); nx++)
                            {
                                int p = plane[ny % rows, nx % columns];
                                sums[p] += (ushort)samples[offset + nx];
                                counts[p]++;
                            }
                        }
                        found = 0;
                        for (int p = 0; p < planes; p++)
                            if (counts[p] > 0)
                                found++;
                    }
                    for (int p = 0; p < planes; p++)
                        result[at + p] = (short)(counts[p] == 0 ? 0 : (sums[p] + counts[p] / 2) / counts[p]);
                    result[at + plane[y % rows, x % columns]] = samples[offsets[y] + x];
                }
            }
            page.ReplaceDIB(target);
        }
    }
}
