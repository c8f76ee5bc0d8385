using System;
using System.Data;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Web.Security;
using ZalveRel.DB;
using ZalveRel.EO;
using ZalveRel.FUNC;

namespace Example
{
    // Plays the web server's part in-process: hosts the site folder (the parent of bin/) and sends
    // it one request per argument, a query string for Login.axd.
    public class Host : MarshalByRefObject
    {
        public static void Main(String[] args)
        {
            String sSite = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
            // ASP.NET's data folder: the SQLite log's relative path lands there.
            Directory.CreateDirectory(Path.Combine(sSite, "App_Data"));
            Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", sSite);
            foreach (String sQuery in args)
                host.Process(sQuery);
        }

        public void Process(String sQuery)
        {
            HttpRuntime.ProcessRequest(new SimpleWorkerRequest("Login.axd", sQuery, Console.Out));
            Console.Out.Flush();
        }
    }

    // A login page: user, pass and perm log in and make the secret (or secret gives one), then
    // url and func are checked against the account's permissions.
    public class LoginHandler : IHttpHandler
    {
        public Boolean IsReusable { get { return true; } }

        public void ProcessRequest(HttpContext context)
        {
            ShareDAO.UserDAO dao = new ShareDAO.UserDAO();
            String sSecret = context.Request.QueryString["secret"];
            if (sSecret == null)
            {
                DataTable dt = dao.Login(new AccountEO { sUsername = context.Request["user"], sPassword = context.Request["pass"], iPermission = Convert.ToInt32(context.Request["perm"]), bState = true }).Tables[0];
                FormsAuthenticationTicket ticket = new FormsAuthenticationTicket((Int32)dt.Rows[0]["PK_iAccountID"], context.Request["user"], DateTime.Now, DateTime.Now.AddHours(1), false, "");
                sSecret = Security.Login.Encrypt(FormsAuthentication.Encrypt(ticket), Security.Base64Encode(context.Request.ServerVariables["remote_addr"]));
            }
            FormsAuthenticationTicket auth = ShareDAO.UserDAO.getPK_iAccountID(sSecret);
            context.Response.Write("Account: " + auth.Version + " (" + auth.Name + ")\n");
            context.Response.Write("Permission: " + dao.SelectBy_sPermission(sSecret, context.Request["url"], Convert.ToInt32(context.Request["func"])) + "\n");
            context.Response.Write("isTest: " + (Array.IndexOf(context.Response.Cookies.AllKeys, "isTest") < 0 ? "" : context.Response.Cookies["isTest"].Value) + "\n");
        }
    }
}
