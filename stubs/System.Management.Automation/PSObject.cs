// Stand-in for Windows PowerShell 1.0 (System.Management.Automation) with the Exchange Server 2007
// Management Shell snap-in (Microsoft.Exchange.Management.PowerShell.Admin) behind it: only the members
// that GaltaLia calls. The Exchange organization is an XML file, named by the environment variable
// EXCHANGE_ORGANIZATION, else Exchange.xml beside this assembly; see Runspaces.cs for the cmdlets.
using System.Collections.Generic;
using System.Xml.Linq;

namespace System.Management.Automation
{
    public class PSObject
    {
        internal PSObject(XElement element)
        {
            Properties = new PSMemberInfoCollection<PSPropertyInfo>();
            foreach (XAttribute attribute in element.Attributes())
            {
                bool flag;
                object value = bool.TryParse(attribute.Value, out flag) ? (object)flag : attribute.Value;
                Properties.Add(new PSPropertyInfo(attribute.Name.LocalName, value));
            }
        }

        public PSMemberInfoCollection<PSPropertyInfo> Properties { get; private set; }
    }

    public class PSPropertyInfo
    {
        internal PSPropertyInfo(string name, object value)
        {
            Name = name;
            Value = value;
        }

        internal string Name { get; private set; }

        public object Value { get; private set; }
    }

    public class PSMemberInfoCollection<T> where T : PSPropertyInfo
    {
        private readonly Dictionary<string, T> members = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);

        internal void Add(T member)
        {
            members[member.Name] = member;
        }

        // null where the object has no such member
        public T this[string name]
        {
            get
            {
                T member;
                members.TryGetValue(name, out member);
                return member;
            }
        }
    }

    public class PSSnapInInfo
    {
    }

    public class PSSnapInException : Exception
    {
    }
}
