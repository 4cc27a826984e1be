/*
 * Declares the contract for a named node that belongs to a node map: its metadata (visibility,
 * caching mode, polling time, tooltip, description), links to child and parent nodes, string-keyed
 * properties, imposed access and visibility limits, aliases, and typed access through TryGetAs.
 */
using System.Collections.Generic;

namespace Lorretor.GenApi
{
  public delegate void NodeChangedEventHandler(object sender);

  public interface INode : IBase
  {
    string Name
    { get; }

    NameSpace NameSpace
    { get; }

    Visibility Visibility
    { get; }

    void Invalidate();

    bool IsCachable
    { get; }

    bool IsAccessModeCacheable
    { get; }

    CachingMode CachingMode
    { get; }

    long PollingTime
    { get; }

    string ToolTip
    { get; }

    string Description
    { get; }

    string DisplayName
    { get; }

    string DeviceName
    { get; }

    List<INode> GetChildrens(LinkType linkType);
    
    List<INode> GetParents();

    INodeMap NodeMap
    { get; }

    string EventId
    { get; }

    /// <summary>
    /// These default accessors do nothing, so handlers added through the interface are dropped
    /// unless the implementing type declares its own event.
    /// </summary>
    event NodeChangedEventHandler NodeChanged
    {
      add { }
      remove { }
    }

    bool IsStreamable
    { get; }

    List<string> PropertyNames();

    string GetPropertyValue(string propertyName);

    string GetPropertyAttributes(string propertyName);

    void ImposeAccessMode(AccessMode accessMode);

    void ImposeVisibility(Visibility visibility);

    INode GetAlias();

    INode GetCastAlias();

    string DocuURL
    { get; }

    bool IsDeprecated
    { get; }

    InterfaceType InterfaceType
    { get; }

    bool IsFeature
    { get; }

    /// <summary>
    /// Only types that implement IValue can be requested.
    /// </summary>
    T TryGetAs<T>()
        where T : IValue;
  }
}
