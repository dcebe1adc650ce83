using Microsoft.Extensions.Logging;
using Microsoft.R9.Extensions.Data.Classification;
using Microsoft.R9.Extensions.Logging;
using Microsoft.R9.Extensions.Redaction;
using System;
using System.CodeDom.Compiler;
using System.Globalization;
using Common.DataStructures;
using Common.MessageStore;
using TrouterLibrary.Trouter.Model;

namespace TrouterLibrary.Trouter.Services
{

	[GeneratedCode("Microsoft.R9.Generators", "1.25.0.0")]
	internal static class LoggerExtensions
	{
		private static string __FMT_8_ClientUnauthorizedConnectionWarning(LogMethodHelper _h, Exception e)
		{
			return string.Empty;
		}

		private static string __FMT_9_Client2ClientEvent(LogMethodHelper _h, Exception e)
		{
			return string.Empty;
		}
		
		private static readonly Func<LogMethodHelper, Exception, string> __FUNC_8_ClientUnauthorizedConnectionWarning = __FMT_8_ClientUnauthorizedConnectionWarning;
		private static readonly Func<LogMethodHelper, Exception, string> __FUNC_9_Client2ClientEvent = __FMT_9_Client2ClientEvent;

		public static void ClientUnauthorizedConnectionWarning(this Microsoft.Extensions.Logging.ILogger logger, Microsoft.R9.Extensions.Redaction.IRedactorProvider redactorProvider, string connectionId, string apiVersion, [Microsoft.R9.Extensions.Data.Classification.EUII] string username, string userTenantId, string resultDetail, Model.TrouterClientHeader clientHeader)
		{
			if (!logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
			{
				return;
			}

			var redactor = redactorProvider.GetRedactor((DataClass)3);
			global::Microsoft.R9.Extensions.Logging.LogMethodHelper _h = global::Microsoft.R9.Extensions.Logging.LogMethodHelper.GetHelper();
			_h.Add("connectionId", connectionId);
			_h.Add("apiVersion", apiVersion);
			{
				var formatResult = username?.ToString(System.Globalization.CultureInfo.InvariantCulture);
				_h.Add("username", formatResult != null ? redactor?.Redact(formatResult.AsSpan()) : null);
			}
			_h.Add("userTenantId", userTenantId);
			_h.Add("resultDetail", resultDetail);
			_h.ParameterName = "clientHeader";
			Model.TrouterClientHeader.PopulateLogProperties(_h, clientHeader);
			logger.Log(global::Microsoft.Extensions.Logging.LogLevel.Information,
				new EventId(0, "ClientUnauthorizedConnectionWarning"),
				_h,				null, __FUNC_8_ClientUnauthorizedConnectionWarning);
			Microsoft.R9.Extensions.Logging.LogMethodHelper.ReturnHelper(_h);
		}

		public static void Client2ClientEvent(this Microsoft.Extensions.Logging.ILogger logger, Microsoft.R9.Extensions.Redaction.IRedactorProvider redactorProvider, string connectionId, string fullUserAgent, [Microsoft.R9.Extensions.Data.Classification.EUII] string username, string generatedBy, int statusCode, long duration, Common.DataStructures.TrouterRequestContext.DeliveryMode mode, Common.MessageStore.Priority priority, long overhead)
		{
			if (!logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
			{
				return;
			}
			var redactor = redactorProvider.GetRedactor((DataClass)3);
			global::Microsoft.R9.Extensions.Logging.LogMethodHelper _h = global::Microsoft.R9.Extensions.Logging.LogMethodHelper.GetHelper();
			_h.Add("connectionId", connectionId);
			_h.Add("fullUserAgent", fullUserAgent);
			{
				var formatResult = username?.ToString(System.Globalization.CultureInfo.InvariantCulture);
				_h.Add("username", formatResult != null ? redactor?.Redact(formatResult.AsSpan()) : null);
			}
			_h.Add("generatedBy", generatedBy);
			_h.Add("statusCode", statusCode);
			_h.Add("duration", duration);
			_h.Add("mode", mode.ToString());
			_h.Add("priority", priority.ToString());
			_h.Add("overhead", overhead);
			logger.Log(global::Microsoft.Extensions.Logging.LogLevel.Information,
				new EventId(1, "Client2ClientEvent"),
				_h, null, __FUNC_9_Client2ClientEvent);
			Microsoft.R9.Extensions.Logging.LogMethodHelper.ReturnHelper(_h);
		}
	}
}
