/*
 * Specialized node types that add typed access to a native node handle inherited from Node:
 * NodeFloat and NodeInteger for numbers with limits, increments and valid-value lists,
 * NodeRegister for raw bytes, and NodeString for text. Each member makes one native call, or a
 * count call followed by one call per index, and passes every status to ErrorHandling.ManageError.
 * Getters seed their ref variable with a starting value and return whatever the native call stores
 * there. Enums cross as their underlying int, so managed enum order has to match the native
 * numbering. String results go through StringUtils.GetString with a buffer-and-size native
 * function.
 */
using System;
using System.Runtime.InteropServices;

using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lorretor.GenApi
{
    /// <summary>
    /// Float node: value, limits, increment and display settings are read from the native side on
    /// each access, with nothing cached between calls.
    /// </summary>
    internal class NodeFloat : Node, IFloat
    {
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_FloatGetValue(IntPtr hNode, ref double pValue);

        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_FloatSetValue(IntPtr hNode, double value);

        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_FloatGetMin(IntPtr hNode, ref double min);
        
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_FloatGetMax(IntPtr hNode, ref double max);
        
        /// <summary>
        /// The ref bool uses the default P/Invoke bool marshaling, a 4-byte BOOL.
        /// </summary>
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_FloatHasInc(IntPtr hNode, ref bool hasInc);

        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_FloatGetIncMode(IntPtr hNode, ref IncMode incMode);

        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_FloatGetInc(IntPtr hNode, ref double increment);

        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_FloatValidValuesNum(IntPtr hNode, ref Int64 numOfValidValues);
        
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_FloatGetValidValueByIndex(IntPtr hNode, Int64 index, ref double validValue);
        
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_FloatGetRepresentation(IntPtr hNode, ref Representation representation);
        
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_FloatGetUnit(IntPtr hNode, StringBuilder unit, ref IntPtr pSize);
        
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_FloatGetDisplayNotation(IntPtr hNode, ref DisplayNotation displayNotation);
        
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_FloatGetDisplayPrecision(IntPtr hNode, ref Int64 displayPrecision);

        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_FloatImposeMin(IntPtr hNode, double min);
        
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_FloatImposeMax(IntPtr hNode, double max);

        public double Value {
            get {
                // double.MinValue is only the starting content of the ref argument; the returned
                // number is what the native getter writes.
                double value = double.MinValue;
                ErrorHandling.ManageError(NODE_FloatGetValue(_handle, ref value));
                return value;
            }

            set {
                // The value is sent as given: it is not checked against Min, Max or the increment
                // on the managed side, so any rejection arrives as the native status.
                ErrorHandling.ManageError(NODE_FloatSetValue(_handle, value));
            }
        }

        public double Min {
            get {
                double min = double.MinValue;
                ErrorHandling.ManageError(NODE_FloatGetMin(_handle, ref min));
                return min;
            }
        }

        public double Max {
            get {
                double max = double.MaxValue;
                ErrorHandling.ManageError(NODE_FloatGetMax(_handle, ref max));
                return max;
            }
        }

        public bool HasIncrement {
            get {
                bool hasInc = false;
                ErrorHandling.ManageError(NODE_FloatHasInc(_handle, ref hasInc));
                return hasInc;
            }
        }
        
        public IncMode IncMode {
            get {
                // IncMode crosses as its underlying int, so native 0, 1 and 2 map to noIncrement,
                // fixedIncrement and listIncrement.
                IncMode incMode = IncMode.noIncrement;
                ErrorHandling.ManageError(NODE_FloatGetIncMode(_handle, ref incMode));
                return incMode;
            }
        }

        public double Increment {
            get {
                double increment = Int64.MinValue;
                ErrorHandling.ManageError(NODE_FloatGetInc(_handle, ref increment));
                return increment;
            }
        }

        /// <summary>
        /// Count first, then one call per index: with a count of 3 the list holds the values for
        /// indices 0, 1 and 2 in that order, and a count of zero or below skips the loop and
        /// returns an empty list.
        /// </summary>
        public List<double> GetValidValuesSet() {
            List<double> validValues = new List<double>();

            Int64 size = Int64.MinValue;
            ErrorHandling.ManageError(NODE_FloatValidValuesNum(_handle, ref size));

            // validValue is reused on each pass; Add copies the double into the list, so later
            // overwrites leave earlier entries unchanged.
            double validValue = double.MinValue;
            for (Int64 i = 0; i < size; i++) {
                ErrorHandling.ManageError(NODE_FloatGetValidValueByIndex(_handle, i, ref validValue));
                validValues.Add(validValue);
            }
            return validValues;
        }

        public Representation Representation {
            get {
                // Representation has no explicit values, so native 0 means Linear and 7 means
                // _UndefindedRepresentation; the two numberings must agree.
                Representation representation = Representation._UndefindedRepresentation;
                ErrorHandling.ManageError(NODE_FloatGetRepresentation(_handle, ref representation));
                return representation;
            }
        }

        public string Unit {
            get {
                // The unit text comes from StringUtils.GetString, paired with the buffer-and-size
                // native getter.
                return StringUtils.GetString(_handle, NODE_FloatGetUnit);
            }
        }

        public DisplayNotation DisplayNotation {
            get {
                // Mapped through DisplayNotation's explicit values 0 to 3.
                DisplayNotation displayNotation = DisplayNotation._UndefinedEDisplayNotation;
                ErrorHandling.ManageError(NODE_FloatGetDisplayNotation(_handle, ref displayNotation));
                return displayNotation;
            }
        }

        public Int64 DisplayPrecision {
            get {
                Int64 precision = Int64.MinValue;
                ErrorHandling.ManageError(NODE_FloatGetDisplayPrecision(_handle, ref precision));
                return precision;
            }
        }

        /// <summary>
        /// The bound is forwarded unchanged, without comparing it to the current Min or Max here.
        /// </summary>
        public void ImposeMin(double value)
        {
            ErrorHandling.ManageError(NODE_FloatImposeMin(_handle, value));
        }

        public void ImposeMax(double max) {
            ErrorHandling.ManageError(NODE_FloatImposeMax(_handle, max));
        }
    }

    /// <summary>
    /// Integer node using Int64 throughout, with the same members as NodeFloat except HasIncrement,
    /// DisplayNotation and DisplayPrecision.
    /// </summary>
    internal class NodeInteger : Node, IInteger
    {

        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_IntegerGetValue(IntPtr hNode, ref Int64 pValue);
        
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_IntegerSetValue(IntPtr hNode, Int64 value);

        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_IntegerGetMin(IntPtr hNode, ref Int64 min);
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_IntegerGetMax(IntPtr hNode, ref Int64 max);
        
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_IntegerGetIncMode(IntPtr hNode, ref IncMode incMode);
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_IntegerGetInc(IntPtr hNode, ref Int64 increment);
        
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_IntegerValidValuesNum(IntPtr hNode, ref Int64 numOfValidValues);
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_IntegerGetValidValueByIndex(IntPtr hNode, Int64 index, ref Int64 validValue);
        
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_IntegerGetRepresentation(IntPtr hNode, ref Representation representation);
        
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_IntegerGetUnit(IntPtr hNode, StringBuilder unit, ref IntPtr pSize);
        
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_IntegerImposeMin(IntPtr hNode, Int64 min);
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_IntegerImposeMax(IntPtr hNode, Int64 max);

        public Int64 Value {
            get {
                // Starts at 0 rather than at the type's minimum as the float getter does; in both
                // cases the native getter supplies the result.
                Int64 value = 0;
                ErrorHandling.ManageError(NODE_IntegerGetValue(_handle, ref value));
                return value;
            }

            set {
                // The value is not rounded to Increment or clamped to Min and Max here; the native
                // status decides whether it is accepted.
                ErrorHandling.ManageError(NODE_IntegerSetValue(_handle, value));
            }
        }

        public Int64 Min {
            get {
                Int64 min = Int64.MinValue;
                ErrorHandling.ManageError(NODE_IntegerGetMin(_handle, ref min));
                return min;
            }
        }

        public Int64 Max {
            get {
                Int64 max = Int64.MaxValue;
                ErrorHandling.ManageError(NODE_IntegerGetMax(_handle, ref max));
                return max;
            }
        }
        
        public IncMode IncMode {
            get {
                IncMode incMode = IncMode.noIncrement;
                ErrorHandling.ManageError(NODE_IntegerGetIncMode(_handle, ref incMode));
                return incMode;
            }
        }

        public Int64 Increment {
            get {
                Int64 increment = Int64.MinValue;
                ErrorHandling.ManageError(NODE_IntegerGetInc(_handle, ref increment));
                return increment;
            }
        }

        /// <summary>
        /// Same count-then-index pattern as NodeFloat.GetValidValuesSet, giving Int64 entries in
        /// index order.
        /// </summary>
        public List<Int64> GetValidValuesSet() {
            List<Int64> validValues = new List<Int64>();

            Int64 size = Int64.MinValue;
            ErrorHandling.ManageError(NODE_IntegerValidValuesNum(_handle, ref size));

            Int64 validValue = Int64.MinValue;
            for (Int64 i = 0; i < size; i++) {
                ErrorHandling.ManageError(NODE_IntegerGetValidValueByIndex(_handle, i, ref validValue));
                validValues.Add(validValue);
            }
            return validValues;
        }

        public Representation Representation {
            get {
                // Same int-to-enum mapping as NodeFloat.Representation.
                Representation representation = Lorretor.Representation._UndefindedRepresentation;
                ErrorHandling.ManageError(NODE_IntegerGetRepresentation(_handle, ref representation));
                return representation;
            }
        }

        public string Unit {
            get {
                return StringUtils.GetString(_handle, NODE_IntegerGetUnit);
            }
        }

        public void ImposeMin(Int64 value)
        {
            ErrorHandling.ManageError(NODE_IntegerImposeMin(_handle, value));
        }

        public void ImposeMax(Int64 max) {
            ErrorHandling.ManageError(NODE_IntegerImposeMax(_handle, max));
        }
    }

    /// <summary>
    /// Register node: reads and writes raw bytes of a caller-given length and reports the
    /// register's length and address from the native side.
    /// </summary>
    internal class NodeRegister : Node, IRegister
    {
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_RegisterSet(IntPtr hNode, byte[] data, Int64 length);

        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_RegisterGet(IntPtr hNode, byte[] data, Int64 length);

        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_RegisterGetLength(IntPtr hNode, ref Int64 length);
        
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_RegisterGetAddress(IntPtr hNode, ref Int64 address);
        
        public List<Byte> GetValue(Int64 length)
        {
            // The caller picks the byte count: it sizes the buffer and is also the length given to
            // the native read, so GetValue(4) returns a 4-element list. A negative length makes
            // the array creation throw OverflowException before any native call is made.
            byte[] data = new byte[length];
            // A byte array is blittable, so it is pinned and passed directly, and bytes written by
            // the native call show up in data.
            ErrorHandling.ManageError(NODE_RegisterGet(_handle, data, length));
            // ToList copies the bytes into a new list, so the returned list does not share storage
            // with the array.
            return data.ToList<byte>();
        }

        public void SetValue(List<Byte> value)
        {
            // The list is copied to an array and its Count is sent as the length, so the native
            // write covers exactly the list's bytes; a null list makes ToArray throw
            // NullReferenceException.
            ErrorHandling.ManageError(NODE_RegisterSet(_handle, value.ToArray(), value.Count));
        }

        public Int64 Length
        {
            get {
                Int64 length = Int64.MinValue;
                ErrorHandling.ManageError(NODE_RegisterGetLength(_handle, ref length));
                return length;
            }
        }
        
        public Int64 Address
        {
            get {
                Int64 address = Int64.MinValue;
                ErrorHandling.ManageError(NODE_RegisterGetAddress(_handle, ref address));
                return address;
            }
        }
    }

    /// <summary>
    /// String node: text is read through StringUtils.GetString and written as one marshaled string.
    /// </summary>
    internal class NodeString : Node, IString
    {
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_StringGetValue(IntPtr hNode, StringBuilder value, ref IntPtr pSize);
        
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_StringSetValue(IntPtr hNode, string value);
        
        [DllImport(LorretorConst.LORRETOR_API_C_DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern LorretorError NODE_StringGetMaxLength(IntPtr hNode, ref Int64 maxLength);

        public string Value {
            get {
                return StringUtils.GetString(_handle, NODE_StringGetValue);
            }
            
            set {
                // The length is not checked against MaxLength here; the string uses the default
                // DllImport string marshaling because no CharSet is set.
                ErrorHandling.ManageError(NODE_StringSetValue(_handle, value));
            }
        }
        
        public Int64 MaxLength {
            get {
                Int64 maxLength = 0;
                ErrorHandling.ManageError(NODE_StringGetMaxLength(_handle, ref maxLength));
                return maxLength;
            }
        }
    }
}
