using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;

// Runs requests for example/Default.aspx through ASP.NET's own pipeline in an application domain of
// its own, over a new copy of the example and its database, and posts forms as a browser does.
public class ExampleSite
{
    readonly Host host;
    public readonly string Database;
    public string Html { get; private set; }

    // ASP.NET watches each domain's files with inotify instances, of which a user may hold only so
    // many (often 128): more sites than that fail with an Error 500, so the sites' domains watch none
    static ExampleSite()
    {
        Environment.SetEnvironmentVariable("MONO_MANAGED_WATCHER", "disabled");
    }

    public ExampleSite(Func<string, string> editPage = null)
    {
        string bin = AppDomain.CurrentDomain.BaseDirectory;
        string example = Path.GetFullPath(Path.Combine(bin, "..", "..", "..", "..", "example"));
        string app = Path.Combine(Path.GetTempPath(), "dorvoria-site-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(app, "bin"));
        foreach (string dll in new[] { "Common.dll", "DORVORIADataCommon.dll", "AccessStandIn.dll", "Tests.dll" })
            File.Copy(Path.Combine(bin, dll), Path.Combine(app, "bin", dll));
        foreach (string file in new[] { "Global.asax", "web.config" })
            File.Copy(Path.Combine(example, file), Path.Combine(app, file));
        string page = File.ReadAllText(Path.Combine(example, "Default.aspx"));
        File.WriteAllText(Path.Combine(app, "Default.aspx"), editPage == null ? page : editPage(page));
        Database = Path.Combine(app, "Parts.db");
        File.Move(TestDb.Create(File.ReadAllText(Path.Combine(example, "schema.sql"))), Database);
        host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", app);
        Html = host.Process("GET", "");
    }

    // Clicks a button: posts the form's fields as shown, with the given ones changed
    public string Click(string button, string value, params string[] changes)
    {
        Dictionary<string, string> form = Fields();
        form[button] = value;
        for (int i = 0; i < changes.Length; i += 2) form[changes[i]] = changes[i + 1];
        StringBuilder body = new StringBuilder();
        foreach (KeyValuePair<string, string> field in form)
            body.Append(HttpUtility.UrlEncode(field.Key) + "=" + HttpUtility.UrlEncode(field.Value) + "&");
        return Html = host.Process("POST", body.ToString());
    }

    // What a browser posts of the page: hidden and text inputs, checked boxes, selected options
    Dictionary<string, string> Fields()
    {
        Dictionary<string, string> form = new Dictionary<string, string>();
        foreach (Match input in Regex.Matches(Html, "<input ([^>]*)>"))
        {
            string a = input.Groups[1].Value, type = Attribute(a, "type"), name = Attribute(a, "name");
            if (name == null || a.Contains("disabled=")) continue;
            if (type == "hidden" || type == "text") form[name] = HttpUtility.HtmlDecode(Attribute(a, "value") ?? "");
            if (type == "checkbox" && a.Contains("checked=")) form[name] = "on";
        }
        foreach (Match select in Regex.Matches(Html, "<select name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
        {
            MatchCollection options = Regex.Matches(select.Groups[2].Value, "<option( selected=\"selected\")? value=\"([^\"]*)\"");
            form[select.Groups[1].Value] = options[0].Groups[2].Value;
            foreach (Match option in options)
                if (option.Groups[1].Success) form[select.Groups[1].Value] = option.Groups[2].Value;
        }
        return form;
    }

    static string Attribute(string attributes, string name)
    {
        Match m = Regex.Match(attributes, "\\b" + name + "=\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : null;
    }

    public string[] Keys()
    {
        List<string> keys = new List<string>();
        foreach (Match m in Regex.Matches(Html, "name=\"et\\$eRow\\d+\".*?<span>([^<]*)</span>")) keys.Add(m.Groups[1].Value);
        return keys.ToArray();
    }

    public object Scalar(string sql)
    {
        return TestDb.Scalar(Database, sql);
    }
}

// Lives in the example's application domain and hands each request to ASP.NET
public class Host : MarshalByRefObject
{
    public string Process(string verb, string body)
    {
        StringWriter output = new StringWriter();
        HttpRuntime.ProcessRequest(new Request(verb, Encoding.UTF8.GetBytes(body), output));
        return output.ToString();
    }

    public override object InitializeLifetimeService() { return null; }

    class Request : SimpleWorkerRequest
    {
        readonly string verb;
        readonly byte[] body;

        public Request(string verb, byte[] body, TextWriter output) : base("Default.aspx", "", output)
        {
            this.verb = verb;
            this.body = body;
        }

        public override string GetHttpVerbName() { return verb; }
        public override byte[] GetPreloadedEntityBody() { return body; }

        public override string GetKnownRequestHeader(int index)
        {
            if (verb == "POST" && index == HeaderContentType) return "application/x-www-form-urlencoded";
            if (verb == "POST" && index == HeaderContentLength) return body.Length.ToString();
            return base.GetKnownRequestHeader(index);
        }
    }
}
