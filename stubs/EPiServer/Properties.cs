// Stand-in for the EPiServer CMS 6 host: page types, property definitions, versions and the
// property types the project reads and writes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using EPiServer.Core;
using EPiServer.Editor;
using EPiServer.Web;
using EPiServer.Web.PropertyControls;

namespace EPiServer.Core
{
    public enum PropertyDataType
    {
        /// <summary>
        /// Only three data types are defined here, while EPiServer's PropertyDataType also has
        /// members for types such as numbers, dates, booleans, categories and page types.
        /// </summary>
        PageReference,
        String,
        LongString
    }

    [Serializable]
    public abstract class PropertyData
    {
        public string Name { get; set; }

        public virtual object Value { get; set; }

        public bool IsLanguageSpecific { get; set; }

        public abstract PropertyDataType Type { get; }

        /// <summary>A new property of the same type holding the value read from the text.</summary>
        public virtual PropertyData ParseToObject(string value)
        {
            var property = (PropertyData)Activator.CreateInstance(GetType());
            property.Value = string.IsNullOrEmpty(value) ? null : value;
            return property;
        }

        /// <summary>
        /// Every property type in this stub gets a PropertyLongStringControl, unlike EPiServer,
        /// where property types create their own kind of control.
        /// </summary>
        public virtual IPropertyControl CreatePropertyControl()
        {
            return new PropertyLongStringControl();
        }

        public PropertyData Copy()
        {
            return (PropertyData)MemberwiseClone();
        }

        public override string ToString()
        {
            return Value == null ? string.Empty : Value.ToString();
        }
    }

    [Serializable]
    public class PropertyString : PropertyData
    {
        public override PropertyDataType Type
        {
            get { return PropertyDataType.String; }
        }
    }

    [Serializable]
    public class PropertyLongString : PropertyData
    {
        public PropertyLongString()
        {
        }

        public PropertyLongString(string value)
        {
            Value = value;
        }

        public override PropertyDataType Type
        {
            get { return PropertyDataType.LongString; }
        }
    }

    [Serializable]
    public class PropertyPageReference : PropertyData
    {
        public override PropertyDataType Type
        {
            get { return PropertyDataType.PageReference; }
        }

        public override PropertyData ParseToObject(string value)
        {
            return new PropertyPageReference { Value = string.IsNullOrEmpty(value) ? null : PageReference.Parse(value) };
        }
    }

    /// <summary>A property as it is exported: its name, type name, type and text value.</summary>
    public class RawProperty
    {
        public string Name { get; set; }

        public string TypeName { get; set; }

        public PropertyDataType Type { get; set; }

        public string Value { get; set; }
    }
}

namespace EPiServer.SpecializedProperties
{
    [Serializable]
    public class PropertyXhtmlString : PropertyLongString
    {
        public PropertyXhtmlString()
        {
        }

        public PropertyXhtmlString(string value) : base(value)
        {
        }
    }

    [Serializable]
    public class PropertyUrl : PropertyString
    {
    }
}

namespace EPiServer.Editor
{
    [Flags]
    public enum EditorToolOption
    {
        /// <summary>
        /// Only None is defined here, while EPiServer's EditorToolOption has a flag for each editor
        /// tool.
        /// </summary>
        None = 0
    }
}

namespace EPiServer.DataAbstraction
{
    public enum VersionStatus
    {
        CheckedOut,
        CheckedIn,
        Published,
        PreviouslyPublished
    }

    public class PageVersion
    {
        public PageVersion(PageReference id, VersionStatus status, DateTime saved, string savedBy)
        {
            ID = id;
            Status = status;
            Saved = saved;
            SavedBy = savedBy;
        }

        public PageReference ID { get; private set; }

        public VersionStatus Status { get; internal set; }

        public DateTime Saved { get; private set; }

        public string SavedBy { get; private set; }
    }

    public class PageVersionCollection : List<PageVersion>
    {
    }

    public class PageType
    {
        /// <summary>
        /// Page types are held only in this in-memory dictionary, unlike EPiServer, which stores
        /// them in the database; Save puts this very instance here and Load returns it.
        /// </summary>
        private static readonly Dictionary<int, PageType> _types = new Dictionary<int, PageType>();

        public PageType()
        {
            Definitions = new List<PageDefinition>();
        }

        public int ID { get; set; }

        public string Name { get; set; }

        /// <summary>The template that shows pages of this type, e.g. ~/Templates/Page.aspx.</summary>
        public string FileName { get; set; }

        public List<PageDefinition> Definitions { get; private set; }

        public static PageType Load(int id)
        {
            lock (_types)
            {
                return _types[id];
            }
        }

        public void Save()
        {
            lock (_types)
            {
                _types[ID] = this;
            }
        }
    }

    public class TabDefinition
    {
        public int ID { get; set; }

        /// <summary>
        /// A new TabDefinition with the given id is returned without checking that such a tab
        /// exists, unlike EPiServer, which loads the tab from the database.
        /// </summary>
        public static TabDefinition Load(int id)
        {
            return new TabDefinition { ID = id };
        }
    }

    /// <summary>A property class registered as a page definition type, found by name and assembly.</summary>
    public class PageDefinitionType
    {
        public string TypeName { get; set; }

        public string AssemblyName { get; set; }

        /// <summary>
        /// The pair is wrapped as given, with no check that the type is registered, unlike
        /// EPiServer, which looks the definition type up in the database.
        /// </summary>
        public static PageDefinitionType Load(string typeName, string assemblyName)
        {
            return new PageDefinitionType { TypeName = typeName, AssemblyName = assemblyName };
        }

        internal Type ResolveType()
        {
            return System.Type.GetType(TypeName + ", " + AssemblyName, true);
        }
    }

    /// <summary>A property on a page type; Save adds it to the type, so its pages gain it.</summary>
    public class PageDefinition
    {
        public int ID { get; set; }

        public string Name { get; set; }

        public int PageTypeID { get; set; }

        public PageDefinitionType Type { get; set; }

        public int FieldOrder { get; set; }

        public bool DisplayEditUI { get; set; }

        public bool Searchable { get; set; }

        public string EditCaption { get; set; }

        public string HelpText { get; set; }

        public EditorToolOption LongStringSettings { get; set; }

        public bool LanguageSpecific { get; set; }

        public TabDefinition Tab { get; set; }

        /// <summary>
        /// Saving here does not assign an ID and only swaps the definition into the page type's
        /// in-memory list by name, unlike EPiServer, which stores it in the database.
        /// </summary>
        public void Save()
        {
            PageType type = PageType.Load(PageTypeID);
            lock (type.Definitions)
            {
                type.Definitions.RemoveAll(definition => definition.Name == Name);
                type.Definitions.Add(this);
            }
        }

        internal PropertyData CreateProperty()
        {
            var property = (PropertyData)Activator.CreateInstance(Type.ResolveType());
            property.Name = Name;
            return property;
        }
    }
}
