// Stand-in for Windows PowerShell's hosting API: result objects, credentials and errors.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;

namespace System.Management.Automation
{
    public class PSMemberInfo
    {
        internal PSMemberInfo(string name, object value) { Name = name; Value = value; }
        public string Name { get; private set; }
        public object Value { get; set; }
        public override string ToString() { return Name + "=" + Value; }
    }

    public class PSPropertyInfo : PSMemberInfo
    {
        internal PSPropertyInfo(string name, object value) : base(name, value) { }
    }

    /// <summary>Members by name, ignoring case; a missing name gives null.</summary>
    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSMemberInfo
    {
        readonly List<T> m_items;
        internal PSMemberInfoCollection(List<T> items) { m_items = items; }

        public T this[string name]
        {
            get { return m_items.Find(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator<T> GetEnumerator() { return m_items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return m_items.GetEnumerator(); }
    }

    /// <summary>
    /// An object that came out of PowerShell: a .NET value (string, bool, int, long, arrays of
    /// these) or an object with properties and PowerShell's text of it.
    /// </summary>
    public class PSObject
    {
        readonly object m_base;
        readonly string m_text;
        readonly List<PSPropertyInfo> m_properties = new List<PSPropertyInfo>();

        public PSObject() : this(null, "") { }

        /// <summary>
        /// A null obj gives an empty object with empty text in this stub, where PowerShell's
        /// PSObject(object) throws ArgumentNullException; the property values are also read once,
        /// here, while PowerShell reads them from the wrapped object at each access, so later
        /// changes to obj do not show.
        /// </summary>
        public PSObject(object obj)
        {
            m_base = obj;
            m_text = obj == null ? "" : obj.ToString();
            if (obj != null)
                foreach (var p in obj.GetType().GetProperties())
                    if (p.GetIndexParameters().Length == 0)
                        m_properties.Add(new PSPropertyInfo(p.Name, p.GetValue(obj, null)));
        }

        internal PSObject(object baseObject, string text)
        {
            m_base = baseObject;
            m_text = text;
        }

        internal void AddProperty(string name, object value)
        {
            m_properties.Add(new PSPropertyInfo(name, value));
        }

        public static PSObject AsPSObject(object obj)
        {
            return obj as PSObject ?? new PSObject(obj);
        }

        /// <summary>
        /// An object built with no base object gives itself here, where PowerShell gives a
        /// PSCustomObject.
        /// </summary>
        public object BaseObject { get { return m_base ?? this; } }

        public PSMemberInfoCollection<PSPropertyInfo> Properties
        {
            get { return new PSMemberInfoCollection<PSPropertyInfo>(m_properties); }
        }

        /// <summary>
        /// Lists only the properties in this stub, where PowerShell's Members also holds methods
        /// and the other kinds of member.
        /// </summary>
        public PSMemberInfoCollection<PSMemberInfo> Members
        {
            get { return new PSMemberInfoCollection<PSMemberInfo>(m_properties.ConvertAll(p => (PSMemberInfo)p)); }
        }

        public override string ToString() { return m_text; }
    }

    public class PSCredential
    {
        public PSCredential(string userName, SecureString password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; private set; }
        public SecureString Password { get; private set; }

        internal string PlainPassword { get { return ToPlain(Password); } }

        internal static string ToPlain(SecureString secure)
        {
            if (secure == null) return "";
            IntPtr p = Marshal.SecureStringToGlobalAllocUnicode(secure);
            try { return Marshal.PtrToStringUni(p); }
            finally { Marshal.ZeroFreeGlobalAllocUnicode(p); }
        }
    }

    public class RuntimeException : SystemException
    {
        public RuntimeException() { }
        public RuntimeException(string message) : base(message) { }
        public RuntimeException(string message, Exception inner) : base(message, inner) { }
    }

    public struct SwitchParameter
    {
        public SwitchParameter(bool isPresent) { IsPresent = isPresent; }
        public bool IsPresent { get; private set; }
    }
}
