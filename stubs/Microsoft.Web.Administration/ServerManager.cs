// Stand-in for IIS's Microsoft.Web.Administration assembly (Mono has none; see DESIGN.md, "Stand-ins").
// It holds only the types and members that SyveVel's OtherInfo.cs uses: ServerManager.Sites, Site (Name, Id,
// Bindings, Applications, LogFile.Directory), Binding (BindingInformation, Host, EndPoint), Application (Path,
// ApplicationPoolName, VirtualDirectories) and VirtualDirectory (Path, PhysicalPath).
// As the real ServerManager does, it reads the IIS configuration file applicationHost.config:
// configuration/system.applicationHost/sites/site with its bindings/binding, application, virtualDirectory and
// logFile elements, filling absent attributes from sites/siteDefaults, applicationDefaults and
// virtualDirectoryDefaults and then from IIS's schema defaults. Values are returned raw, environment variables
// (%SystemDrive% ...) unexpanded. The file's path is the environment variable IIS_APPLICATIONHOST_CONFIG; when it
// is unset, %windir%\system32\inetsrv\config\applicationHost.config. The file is read when Sites is first touched;
// a file that cannot be read or parsed throws a COMException there, as the real one does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class ServerManager : IDisposable
    {
        private const string ConfigPathVariable = "IIS_APPLICATIONHOST_CONFIG";
        private const string DefaultConfigPath = @"%windir%\system32\inetsrv\config\applicationHost.config";

        private SiteCollection _sites;

        public SiteCollection Sites
        {
            get { return _sites ?? (_sites = new SiteCollection(LoadSites())); }
        }

        public void Dispose()
        {
            _sites = null;
        }

        private static string ConfigPath()
        {
            string path = Environment.GetEnvironmentVariable(ConfigPathVariable);
            if (string.IsNullOrEmpty(path))
                path = Environment.ExpandEnvironmentVariables(DefaultConfigPath);
            return path;
        }

        private static List<Site> LoadSites()
        {
            string path = ConfigPath();
            XDocument doc;
            try
            {
                doc = XDocument.Load(path, LoadOptions.SetLineInfo);
            }
            catch (XmlException e)
            {
                throw ConfigError(path, e.LineNumber, "Configuration file is not well-formed XML", unchecked((int)0x8007000D));
            }
            catch (UnauthorizedAccessException)
            {
                throw ConfigError(path, 0, "Cannot read configuration file due to insufficient permissions", unchecked((int)0x80070005));
            }
            catch (Exception e) when (e is IOException || e is ArgumentException || e is NotSupportedException)
            {
                int hr = e is FileNotFoundException ? unchecked((int)0x80070002)
                       : e is DirectoryNotFoundException ? unchecked((int)0x80070003)
                       : e.HResult;
                throw ConfigError(path, 0, "Cannot read configuration file", hr);
            }

            XElement sites = doc.Root?.Element("system.applicationHost")?.Element("sites");
            var list = new List<Site>();
            if (sites == null)
                return list;

            var ctx = new Defaults
            {
                Path = path,
                LogDirectory = (string)sites.Element("siteDefaults")?.Element("logFile")?.Attribute("directory")
                               ?? @"%SystemDrive%\inetpub\logs\LogFiles",
                AppPool = (string)sites.Element("applicationDefaults")?.Attribute("applicationPool") ?? "",
                PhysicalPath = (string)sites.Element("virtualDirectoryDefaults")?.Attribute("physicalPath") ?? "",
            };
            foreach (XElement e in Items(sites, "site"))
                list.Add(new Site(e, ctx));
            return list;
        }

        // The entries of an IIS configuration collection: <add-element> entries, a <clear /> drops those before it.
        internal static IEnumerable<XElement> Items(XElement parent, string addElement)
        {
            var items = new List<XElement>();
            if (parent == null)
                return items;
            foreach (XElement e in parent.Elements())
            {
                if (e.Name.LocalName == "clear")
                    items.Clear();
                else if (e.Name.LocalName == addElement)
                    items.Add(e);
            }
            return items;
        }

        internal static string Required(XElement e, string attribute, Defaults ctx)
        {
            string value = (string)e.Attribute(attribute);
            if (value == null)
                throw ConfigError(ctx.Path, ((IXmlLineInfo)e).LineNumber, "Missing required attribute '" + attribute + "'", unchecked((int)0x8007000D));
            return value;
        }

        internal static COMException ConfigError(string path, int line, string error, int hresult)
        {
            string message = "Filename: " + path + "\r\n"
                             + (line > 0 ? "Line number: " + line + "\r\n" : "")
                             + "Error: " + error + "\r\n\r\n";
            return new COMException(message, hresult);
        }

        internal sealed class Defaults
        {
            public string Path, LogDirectory, AppPool, PhysicalPath;

            public Defaults With(XElement scope)
            {
                var d = (Defaults)MemberwiseClone();
                d.AppPool = (string)scope.Element("applicationDefaults")?.Attribute("applicationPool") ?? AppPool;
                d.PhysicalPath = (string)scope.Element("virtualDirectoryDefaults")?.Attribute("physicalPath") ?? PhysicalPath;
                return d;
            }
        }
    }

    public abstract class ConfigurationElementCollectionBase<T> : IEnumerable<T>
    {
        private readonly List<T> _items;

        internal ConfigurationElementCollectionBase(List<T> items)
        {
            _items = items;
        }

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class SiteCollection : ConfigurationElementCollectionBase<Site>
    {
        internal SiteCollection(List<Site> items) : base(items) { }
    }

    public sealed class BindingCollection : ConfigurationElementCollectionBase<Binding>
    {
        internal BindingCollection(List<Binding> items) : base(items) { }
    }

    public sealed class ApplicationCollection : ConfigurationElementCollectionBase<Application>
    {
        internal ApplicationCollection(List<Application> items) : base(items) { }
    }

    public sealed class VirtualDirectoryCollection : ConfigurationElementCollectionBase<VirtualDirectory>
    {
        internal VirtualDirectoryCollection(List<VirtualDirectory> items) : base(items) { }
    }

    public sealed class Site
    {
        internal Site(XElement e, ServerManager.Defaults defaults)
        {
            Name = ServerManager.Required(e, "name", defaults);
            string id = ServerManager.Required(e, "id", defaults);
            if (!uint.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out uint parsed))
                throw ServerManager.ConfigError(defaults.Path, ((IXmlLineInfo)e).LineNumber,
                    "Invalid unsigned integer value '" + id + "' for attribute 'id'", unchecked((int)0x8007000D));
            Id = parsed;

            ServerManager.Defaults ctx = defaults.With(e);
            Bindings = new BindingCollection(ServerManager.Items(e.Element("bindings"), "binding")
                .Select(b => new Binding(b, ctx)).ToList());
            Applications = new ApplicationCollection(ServerManager.Items(e, "application")
                .Select(a => new Application(a, ctx)).ToList());
            LogFile = new SiteLogFile((string)e.Element("logFile")?.Attribute("directory") ?? defaults.LogDirectory);
        }

        public string Name { get; }

        public long Id { get; }

        public BindingCollection Bindings { get; }

        public ApplicationCollection Applications { get; }

        public SiteLogFile LogFile { get; }
    }

    public sealed class SiteLogFile
    {
        internal SiteLogFile(string directory)
        {
            Directory = directory;
        }

        public string Directory { get; }
    }

    public sealed class Binding
    {
        private readonly bool _isHttp;
        private bool _parsed;
        private IPEndPoint _endPoint;
        private string _host;

        internal Binding(XElement e, ServerManager.Defaults ctx)
        {
            string protocol = ServerManager.Required(e, "protocol", ctx);
            BindingInformation = ServerManager.Required(e, "bindingInformation", ctx);
            _isHttp = string.Equals(protocol, "http", StringComparison.OrdinalIgnoreCase)
                      || string.Equals(protocol, "https", StringComparison.OrdinalIgnoreCase);
        }

        public string BindingInformation { get; }

        // For http and https: the address and port of "address:port:host" ("*" is any address); null otherwise.
        public IPEndPoint EndPoint
        {
            get { Parse(); return _endPoint; }
        }

        // For http and https: the host header part of "address:port:host"; null otherwise.
        public string Host
        {
            get { Parse(); return _host; }
        }

        private void Parse()
        {
            if (_parsed)
                return;
            _parsed = true;
            if (!_isHttp)
                return;

            string info = BindingInformation;
            int hostSep = info.LastIndexOf(':');
            if (hostSep <= 0)
                return;
            int portSep = info.LastIndexOf(':', hostSep - 1);
            if (portSep < 0)
                return;
            _host = info.Substring(hostSep + 1);

            string address = info.Substring(0, portSep);
            string port = info.Substring(portSep + 1, hostSep - portSep - 1);
            if (!int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out int portNumber)
                || portNumber > IPEndPoint.MaxPort)
                return;

            IPAddress ip;
            if (address == "" || address == "*")
                ip = IPAddress.Any;
            else if (!IPAddress.TryParse(address.TrimStart('[').TrimEnd(']'), out ip))
                return;
            _endPoint = new IPEndPoint(ip, portNumber);
        }
    }

    public sealed class Application
    {
        internal Application(XElement e, ServerManager.Defaults defaults)
        {
            Path = ServerManager.Required(e, "path", defaults);
            ServerManager.Defaults ctx = defaults.With(e);
            ApplicationPoolName = (string)e.Attribute("applicationPool") ?? defaults.AppPool;
            VirtualDirectories = new VirtualDirectoryCollection(ServerManager.Items(e, "virtualDirectory")
                .Select(v => new VirtualDirectory(v, ctx)).ToList());
        }

        public string Path { get; }

        public string ApplicationPoolName { get; }

        public VirtualDirectoryCollection VirtualDirectories { get; }
    }

    public sealed class VirtualDirectory
    {
        internal VirtualDirectory(XElement e, ServerManager.Defaults ctx)
        {
            Path = ServerManager.Required(e, "path", ctx);
            PhysicalPath = (string)e.Attribute("physicalPath") ?? ctx.PhysicalPath;
        }

        public string Path { get; }

        public string PhysicalPath { get; }
    }
}
