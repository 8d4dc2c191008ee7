// Stand-in for the EPiServer CMS 6 host: plug-in attributes, plug-in settings with their admin
// editor, the property edit control base, and the page exporter.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.WebControls;
using EPiServer.Core;
using EPiServer.Core.Transfer;

namespace EPiServer.PlugIn
{
    public enum PlugInArea
    {
        None = 0
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class GuiPlugInAttribute : Attribute
    {
        public PlugInArea Area { get; set; }

        public string DisplayName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PagePlugInAttribute : Attribute
    {
        public string DisplayName { get; set; }

        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PageDefinitionTypePlugInAttribute : Attribute
    {
        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string LanguagePath { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PlugInPropertyAttribute : Attribute
    {
        public string DisplayName { get; set; }

        public string Description { get; set; }

        /// <summary>The control the admin edits the value with, and its property holding it.</summary>
        public Type AdminControl { get; set; }

        public string AdminControlValue { get; set; }
    }

    /// <summary>Stored values of [PlugInProperty] members, per plug-in type.</summary>
    public static class PlugInSettings
    {
        /// <summary>
        /// Settings are kept only in memory for the process lifetime, unlike EPiServer, which
        /// stores plug-in settings in its database.
        /// </summary>
        private static readonly Dictionary<Type, Dictionary<string, string>> _values = new Dictionary<Type, Dictionary<string, string>>();

        public static event EventHandler SettingsChanged;

        /// <summary>Sets the members that have stored (non-empty) values; the others keep their defaults.</summary>
        public static void AutoPopulate(object plugIn)
        {
            Dictionary<string, string> values;
            lock (_values)
            {
                if (!_values.TryGetValue(plugIn.GetType(), out values))
                {
                    return;
                }
                foreach (PropertyInfo property in Properties(plugIn.GetType()).Where(p => values.ContainsKey(p.Name) && values[p.Name].Length > 0))
                {
                    property.SetValue(plugIn, Convert.ChangeType(values[property.Name], property.PropertyType), null);
                }
            }
        }

        /// <summary>Stores new values for a plug-in and raises SettingsChanged.</summary>
        public static void Save(Type plugInType, IDictionary<string, string> values)
        {
            lock (_values)
            {
                _values[plugInType] = new Dictionary<string, string>(values);
            }
            if (SettingsChanged != null)
            {
                SettingsChanged(null, EventArgs.Empty);
            }
        }

        internal static IEnumerable<PropertyInfo> Properties(Type plugInType)
        {
            return plugInType.GetProperties().Where(property => property.IsDefined(typeof(PlugInPropertyAttribute), true));
        }

        internal static string StoredValue(Type plugInType, string name)
        {
            lock (_values)
            {
                Dictionary<string, string> values;
                return _values.TryGetValue(plugInType, out values) && values.ContainsKey(name) ? values[name] : null;
            }
        }
    }

    /// <summary>
    /// The admin page's editor for a plug-in's settings: one AdminControl per [PlugInProperty],
    /// showing the stored value (or the control's own default), and a Save button.
    /// </summary>
    public class PlugInSettingsEditor : CompositeControl
    {
        public string PlugInTypeName { get; set; }

        protected override void CreateChildControls()
        {
            Type plugInType = Type.GetType(PlugInTypeName, true);
            foreach (PropertyInfo property in PlugInSettings.Properties(plugInType))
            {
                var attribute = (PlugInPropertyAttribute)Attribute.GetCustomAttribute(property, typeof(PlugInPropertyAttribute));
                var control = (Control)Activator.CreateInstance(attribute.AdminControl, true);
                control.ID = property.Name;
                string stored = PlugInSettings.StoredValue(plugInType, property.Name);
                PropertyInfo valueProperty = attribute.AdminControl.GetProperty(attribute.AdminControlValue);
                if (stored != null && !Page.IsPostBack)
                {
                    valueProperty.SetValue(control, Convert.ChangeType(stored, valueProperty.PropertyType), null);
                }
                Controls.Add(new LiteralControl("<p><label for=\"" + property.Name + "\">" + (attribute.DisplayName ?? property.Name) + "</label> "));
                Controls.Add(control);
                Controls.Add(new LiteralControl(" " + attribute.Description + "</p>"));
            }

            var save = new Button { ID = "save", Text = "Save" };
            save.Click += (sender, e) =>
            {
                var values = new Dictionary<string, string>();
                foreach (PropertyInfo property in PlugInSettings.Properties(plugInType))
                {
                    var attribute = (PlugInPropertyAttribute)Attribute.GetCustomAttribute(property, typeof(PlugInPropertyAttribute));
                    Control control = FindControl(property.Name);
                    values[property.Name] = Convert.ToString(attribute.AdminControl.GetProperty(attribute.AdminControlValue).GetValue(control, null));
                }
                PlugInSettings.Save(plugInType, values);
            };
            Controls.Add(save);
        }
    }
}

namespace EPiServer.Web.PropertyControls
{
    public enum TableRowLayout
    {
        Default,
        Wide
    }

    public interface IPropertyControl
    {
        PropertyData PropertyData { get; set; }

        void ApplyEditChanges();
    }

    /// <summary>Edits a long string property in a text box; the page calls ApplyEditChanges on save.</summary>
    public class PropertyLongStringControl : WebControl, IPropertyControl, INamingContainer
    {
        public PropertyData PropertyData { get; set; }

        public string Name
        {
            get { return PropertyData.Name; }
        }

        public TextBox EditControl { get; set; }

        public virtual TableRowLayout RowLayout
        {
            get { return TableRowLayout.Default; }
        }

        public virtual bool SupportsOnPageEdit
        {
            get { return true; }
        }

        protected override void OnLoad(EventArgs e)
        {
            EnsureChildControls();
            base.OnLoad(e);
        }

        protected override void CreateChildControls()
        {
            CreateEditControls();
        }

        public virtual void CreateEditControls()
        {
            EditControl = new TextBox { ID = Name, TextMode = TextBoxMode.MultiLine };
            Controls.Add(EditControl);
            SetupEditControls();
        }

        protected virtual void SetupEditControls()
        {
            EditControl.Text = PropertyData.ToString();
        }

        public virtual void ApplyEditChanges()
        {
            SetValue(EditControl.Text);
        }

        protected void SetValue(object value)
        {
            PropertyData.Value = value;
        }

        protected void CopyWebAttributes(WebControl target)
        {
            target.CssClass = CssClass;
        }

        protected void ApplyControlAttributes(WebControl target)
        {
            target.CssClass = CssClass;
        }

        protected override void Render(HtmlTextWriter writer)
        {
            RenderChildren(writer);
        }
    }
}

namespace EPiServer.Core.Transfer
{
    public interface IPageTransferContext
    {
    }

    public class TransformPropertyEventArgs : EventArgs
    {
        public TransformPropertyEventArgs(RawProperty propertySource)
        {
            PropertySource = propertySource;
        }

        public RawProperty PropertySource { get; private set; }
    }

    public static class PropertyXhtmlTransform
    {
        /// <summary>
        /// Exports an XHTML value with links to pages turned into permanent links, so they still
        /// point at the page after import.
        /// </summary>
        public static void ExportEventHandler(object sender, TransformPropertyEventArgs e)
        {
            if (e.PropertySource.Value == null)
            {
                return;
            }
            e.PropertySource.Value = Regex.Replace(e.PropertySource.Value, "href=\"([^\"]*\\?id=(\\d+)[^\"]*)\"", match =>
            {
                PropertyData link = DataFactory.Instance.GetPage(new PageReference(int.Parse(match.Groups[2].Value))).Property["PageLinkUrl"];
                return "href=\"" + link.Value + "\"";
            });
        }
    }
}

namespace EPiServer.Enterprise
{
    /// <summary>Exports a page's properties as XML, raising ExportPropertyEvent for each one.</summary>
    public class DataExporter : IPageTransferContext
    {
        public static event EventHandler<TransformPropertyEventArgs> ExportPropertyEvent;

        /// <summary>
        /// Returns the XML as a string, whereas EPiServer's DataExporter writes an export package
        /// to a stream.
        /// </summary>
        public string Export(PageReference pageLink)
        {
            PageData page = DataFactory.Instance.GetPage(pageLink);
            var xml = new StringBuilder("<page id=\"" + page.PageLink.ID + "\">");
            foreach (PropertyData property in page.Property)
            {
                var raw = new RawProperty { Name = property.Name, TypeName = property.GetType().FullName, Type = property.Type, Value = property.Value == null ? null : property.ToString() };
                if (ExportPropertyEvent != null)
                {
                    ExportPropertyEvent(this, new TransformPropertyEventArgs(raw));
                }
                xml.AppendFormat("<property name=\"{0}\" typename=\"{1}\">{2}</property>", raw.Name, raw.TypeName, System.Security.SecurityElement.Escape(raw.Value));
            }
            return xml.Append("</page>").ToString();
        }
    }
}
