using System.Management;
using System.Windows.Forms;
using System.Runtime.InteropServices;


namespace Valrolio
{
    /// <summary>
    /// A Gamma Ramp consists of 3 arrays, containing 256 unsigned integers with 16 bit precision. 
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GammaRampData
    {
        /// <summary>
        /// The red component portion of the color table. You must specify an array of 256 values, wirth each value between 0 and 65,535.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public ushort[] Red;
        /// <summary>
        /// The green component portion of the color table. You must specify an array of 256 values, wirth each value between 0 and 65,535.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public ushort[] Green;
        /// <summary>
        /// The blue component portion of the color table. You must specify an array of 256 values, wirth each value between 0 and 65,535.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public ushort[] Blue;

        /// <summary>
        /// Initializes an instance of GamaRampData with the initial value specified as an unsigned integer.
        /// </summary>
        /// <param name="initVal"> The initial value for the gamma ramp data.</param>
        public GammaRampData(ushort initVal)
        {
            // Marshaling with SizeConst = 256 expects each array to hold exactly 256 elements.
            Red = new ushort[256];
            Green = new ushort[256];
            Blue = new ushort[256];

            // New ushort arrays already start at zero, so the fill is only needed for a non-zero
            // value.
            if (initVal != 0)
            {
                for (int i = 0; i < Red.Length; i++)
                {
                    // All three channels get the same value at every level.
                    Red[i] = Green[i] = Blue[i] = initVal;
                }
            }
        }

        /// <summary>
        /// A operator that compares whether the gamma ramps are equal.
        /// </summary>
        /// <param name="ramp1">the left side ramp</param>
        /// <param name="ramp2">the right side ramp</param>
        /// <returns>returns true if they are equal, false otherwise</returns>
        public static bool operator ==(GammaRampData ramp1, GammaRampData ramp2)
        {
            bool isEqual = true;
            if ((ReferenceEquals(ramp1, null) && !ReferenceEquals(ramp2, null)) ||
                (!ReferenceEquals(ramp1, null) && ReferenceEquals(ramp2, null)))
            {
                isEqual = false;
            }
            else if (!ReferenceEquals(ramp1, null) && !ReferenceEquals(ramp2, null))
            {
                // Both ramps must have their arrays allocated, which default(GammaRampData) does
                // not do. The loop runs over ramp1's length, so ramp2's arrays must be at least as
                // long.
                for (int i = 0; isEqual && i < ramp1.Blue.Length; i++)
                {
                    if (ramp1.Red[i] != ramp2.Red[i] ||
                        ramp1.Green[i] != ramp2.Green[i] ||
                        ramp1.Blue[i] != ramp2.Blue[i])
                    {
                        isEqual = false;
                        break;
                    }
                }
            }
            return isEqual;
        }

        /// <summary>
        /// A operator that compares whether the gamma ramps are not equal.
        /// </summary>
        /// <param name="ramp1">the left side ramp</param>
        /// <param name="ramp2">the right side ramp</param>
        /// <returns>returns true if they are not equal, false otherwise</returns>
        public static bool operator !=(GammaRampData ramp1, GammaRampData ramp2)
        {
            return !(ramp1 == ramp2);
        }

        /// <summary>
        /// Compares whether two instances of ramp are equal.
        /// </summary>
        /// <param name="obj"> another instance of ramp</param>
        /// <returns> true if they are equal, false otherwise</returns>
        public override bool Equals(object obj)
        {
            // Equality compares every level of all three channels, not references.
            return obj is GammaRampData && this == (GammaRampData)obj;
        }
        /// <summary>
        /// Gets the hash code of the instance.
        /// </summary>
        /// <returns>32-bit integer</returns>
        public override int GetHashCode()
        {
            // From the levels that == compares, so equal ramps hash alike.
            int hash = 0;
            for (int i = 0; Blue != null && i < Blue.Length; i++)
            {
                hash = hash * 31 + Red[i] + Green[i] + Blue[i];
            }
            return hash;
        }

        /// <summary>
        /// A string representation of the ramp. 
        /// </summary>
        /// <returns>a string</returns>
        public override string ToString()
        {
            string s = "";
            for (int i = 0; i < Red.Length; i++)
            {
                // Writes one line per level as "red, green, blue, " with a trailing comma, giving
                // 256 lines in all.
                s += Red[i] + ", " + Green[i] + ", " + Blue[i] + ", \n";
            }
            return s;
        }

        /// <summary>
        /// Generates Gamma Ramp from 0 to 255.
        /// </summary>
        public void Generate()
        {
            // This needs allocated arrays, so call it on an instance built with the ushort
            // constructor.
            for (int i = 0; i < Red.Length; i++)
            {
                // Each level maps to its index times 256, so channels run from 0 at index 0
                // through 256 at index 1 to 65280 at index 255.
                ushort val = (ushort)(i * 256);
                if (val > 65535)
                    val = 65535;
                Red[i] = Green[i] = Blue[i] = val;
            }

        }
    }
}
