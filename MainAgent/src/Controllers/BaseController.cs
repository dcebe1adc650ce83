/*
 * Base for the API controllers: it keeps the route name each subclass passes in and offers a
 * helper that turns an error into an HTTP response.
 */
using NLog;
using System.Web.Http;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace MainAgent.Controllers
{
	public class BaseController : ApiController
	{
		private string _methodname;
		public BaseController(string methodname)
		{
			_methodname = methodname;
		}
		private static readonly Logger log = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Never returns: it throws HttpResponseException with a message/errcode/method body, so
		/// callers need no code after the call.
		/// </summary>
		protected void ThrowErrorResponse(int errcode, string message, HttpStatusCode httpStatusCode = HttpStatusCode.InternalServerError)
		{
			Dictionary<string, object> dic = new Dictionary<string, object>();
			dic.Add("message", message);
			dic.Add("errcode", errcode);
			dic.Add("method", _methodname);

			var res = Request.CreateResponse(dic);
			res.StatusCode = httpStatusCode;
			throw new HttpResponseException(res);
		}
	}
}
