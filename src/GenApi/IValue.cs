/*
 * Declares the typed views of feature nodes and the map that holds them. A node is looked up in an
 * INodeMap by name, either untyped or as one of the IValue subtypes. Its value is then read or
 * written through that subtype, or as text through IValue. ISelector tells which features a
 * selector switches, and IBase reports whether a node can be read or written.
 */
using System;
using System.Collections.Generic;

namespace Lorretor.GenApi
{
    /// <summary>
    /// Access state of a node, as the native library reports it.
    /// </summary>
    public interface IBase
    {
        AccessMode AccessMode { get; }
        bool IsReadable { get; }
        /// <summary>
        /// The node tests expect this to turn false once ImposeAccessMode(AccessMode.RO) has been
        /// applied.
        /// </summary>
        bool IsWritable { get; }
        bool IsImplemented { get; }
        bool IsAvailable { get; }
    }

    /// <summary>
    /// A node that holds a value, readable and writable as text.
    /// </summary>
    public interface IValue : INode
    {
        INode GetNode();
        void FromString(string value);
        string ToString();
        /// <summary>
        /// Turns false after the node's Invalidate or the map's InvalidateNodes.
        /// </summary>
        bool IsValueCacheValid { get; }
    }

    public interface ISelector
    {
        bool IsSelector { get; }
        List<INode> GetSelectedFeatures();
        List<INode> GetSelectingFeatures();
    }

    public interface INodeMap
    {
        List<INode> GetNodes();
        /// <summary>
        /// An unknown name gives null, not an exception, in the typed overload as well.
        /// </summary>
        INode GetNode(string name);
        T GetNode<T>(string name) where T : IValue;
        void InvalidateNodes();
        string DeviceName { get; }
        /// <summary>
        /// Elapsed times add up across calls: with a 1000 ms PollingTime, Poll(400) refreshes
        /// nothing, and a following Poll(600) re-reads the node and raises NodeChanged.
        /// </summary>
        void Poll(Int64 elapsedTime);
        Int64 NumNodes { get; }
        void SaveToFile(string filename);
        void LoadFromFile(string filename);
    }

    public interface IBoolean : IValue
    {
        bool Value { get; set; }
    }

    public interface ICategory : IValue
    {
        List<INode> GetFeatures();
    }

    public interface ICommand : IValue
    {
        void Execute();
        bool IsDone { get; }
    }

    public interface IEnumEntry : IValue
    {
        long Value { get; }
        string SymbolicValue { get; }
        double NumericValue { get; }
        bool IsSelfClearing { get; }
    }

    public interface IEnumeration : IValue
    {
        List<string> GetSymbolics();
        List<IEnumEntry> GetEnumEntries();
        long IntValue { get; set; }
        IEnumEntry GetEntryByName(string name);
        IEnumEntry GetEntryByIntValue(long value);
        IEnumEntry CurrentEntry { get; }
    }

    public interface IFloat : IValue
    {
        double Value { get; set; }
        double Min { get; }
        double Max { get; }
        bool HasIncrement { get; }
        IncMode IncMode { get; }
        double Increment { get; }
        List<double> GetValidValuesSet();
        Representation Representation { get; }
        string Unit { get; }
        DisplayNotation DisplayNotation { get; }
        Int64 DisplayPrecision { get; }
        void ImposeMin(double value);
        void ImposeMax(double max);
    }

    public interface IInteger : IValue
    {
        /// <summary>
        /// A write must lie within Min and Max and on the Increment grid. For Width that is 16 to
        /// 640 in steps of 4, so 322 is refused.
        /// </summary>
        Int64 Value { get; set; }
        Int64 Min { get; }
        Int64 Max { get; }
        IncMode IncMode { get; }
        Int64 Increment { get; }
        List<Int64> GetValidValuesSet();
        Representation Representation { get; }
        string Unit { get; }
        void ImposeMin(Int64 value);
        void ImposeMax(Int64 max);
    }

    public interface IRegister : IValue
    {
        List<Byte> GetValue(Int64 length);
        void SetValue(List<Byte> value);
        Int64 Length { get; }
        Int64 Address { get; }
    }

    public interface IString : IValue
    {
        string Value { get; set; }
        Int64 MaxLength { get; }
    }
}
