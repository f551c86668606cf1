// Stand-in for the host imaging library: small value types, filter options and look-up tables.
using System.Collections.Generic;

namespace ImageGear.Core
{
    public struct ImGearRationalInt
    {
        public int Numerator;
        public int Denominator;

        public ImGearRationalInt(int numerator, int denominator)
        {
            Numerator = numerator;
            Denominator = denominator;
        }

        public double ToDouble()
        {
            return Numerator / (double)Denominator;
        }
    }

    public struct ImGearPoint
    {
        public ImGearPoint(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X { get; }

        public int Y { get; }
    }

    public class ImGearDoublePoint
    {
        public ImGearDoublePoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }
    }

    public struct ImGearSize
    {
        public ImGearSize(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }

        public int Height { get; }
    }

    /// <summary>A rectangle from (Left, Top) up to, not including, (Right, Bottom).</summary>
    public class ImGearRectangle
    {
        public ImGearRectangle()
        {
        }

        public ImGearRectangle(ImGearPoint topLeft, ImGearPoint bottomRight)
            : this(topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y)
        {
        }

        public ImGearRectangle(int width, int height)
            : this(0, 0, width, height)
        {
        }

        public ImGearRectangle(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int Left { get; set; }

        public int Top { get; set; }

        public int Right { get; set; }

        public int Bottom { get; set; }

        public bool IsEmpty()
        {
            return Right <= Left || Bottom <= Top;
        }

        public void Empty()
        {
            Left = Top = Right = Bottom = 0;
        }
    }

    public class ImGearOrientation
    {
        public ImGearOrientation(ImGearOrientationModes value)
        {
            Value = value;
        }

        public ImGearOrientationModes Value { get; }
    }

    /// <summary>A named filter option.</summary>
    public class ImGearControlParameter
    {
        public ImGearControlParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; set; }
    }

    /// <summary>The option list of a filter. Several options may share a name.</summary>
    public class ImGearControlParameters
    {
        private readonly List<ImGearControlParameter> m_Parameters = new List<ImGearControlParameter>();

        /// <summary>Adds an option.</summary>
        public void ႨႷ(ImGearControlParameter parameter)
        {
            m_Parameters.Add(parameter);
        }

        /// <summary>The first option with the name, or null.</summary>
        public ImGearControlParameter GetByName(string name)
        {
            foreach (ImGearControlParameter parameter in m_Parameters)
            {
                if (parameter.Name == name)
                    return parameter;
            }
            return null;
        }
    }

    /// <summary>A look-up table: output value for each input value.</summary>
    public class ImGearLUT
    {
        internal ImGearLUT(int[] values)
        {
            Values = values;
        }

        internal int[] Values { get; }

        /// <summary>This table followed by the other one: result[i] = other[this[i]].</summary>
        public ImGearLUT Concatenate(ImGearLUT other)
        {
            int[] values = new int[Values.Length];
            for (int i = 0; i < values.Length; i++)
                values[i] = other.Values[Values[i]];
            return new ImGearLUT(values);
        }
    }

    /// <summary>One look-up table per channel.</summary>
    public class ImGearMultichannelLUT
    {
        private readonly ImGearLUT[] m_Tables;

        public ImGearMultichannelLUT(int channels)
        {
            m_Tables = new ImGearLUT[channels];
        }

        public ImGearLUT this[int channel]
        {
            get { return m_Tables[channel]; }
            set { m_Tables[channel] = value; }
        }
    }
}
