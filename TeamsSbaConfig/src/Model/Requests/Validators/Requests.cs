/*
 * Defines FluentValidation rule sets for incoming request objects, built mostly from the custom
 * path and address checks in the extension class. Two generic bases carry shared rules, one for
 * sample intervals and one for HTML report paths. The concrete validators derive from these bases,
 * so their constructors either add rules to the inherited ones or add none at all.
 */
using System.IO;
using FluentValidation;

namespace TeamsSbaConfig.Model.Requests.Validators
{
    public class MsiKnownInstallRequestValidator : AbstractValidator<MsiKnownInstallRequest>
    {
        public MsiKnownInstallRequestValidator()
        {
            // The log path must contain no invalid characters, must be rooted, and must sit in an
            // existing directory; the file itself need not exist.
            RuleFor(x => x.InstallLog).ValidFilePath().FullPath().DirectoryExists();
        }
    }

    public class MsiInstallRequestValidator : AbstractValidator<MsiInstallRequest>
    {
        public MsiInstallRequestValidator()
        {
            // A null or missing path makes File.Exists return false, so the rule fails.
            RuleFor(x => x.MsiFullPath).Must(File.Exists).WithMessage("File not found");
        }
    }

    public class PerformanceCountersWithIntervalRequestValidator<T> : AbstractValidator<T>
        where T : PerformanceCountersIntervalRequest
    {
        public PerformanceCountersWithIntervalRequestValidator()
        {
            // Every derived validator inherits this rule, so each interval request is limited to 1
            // through 60 inclusive.
            RuleFor(x => x.SampleInterval).InclusiveBetween(1, 60);
        }
    }

    public class PerformanceCountersIntervalRequestValidator : PerformanceCountersWithIntervalRequestValidator<PerformanceCountersIntervalRequest>
    {
        public PerformanceCountersIntervalRequestValidator()
        {
         
        }
    }

    public class PerformanceCountersRequestValidator : PerformanceCountersWithIntervalRequestValidator<PerformanceCountersRequest>
    {
        public PerformanceCountersRequestValidator()
        {
            // Rejects a null or empty counter collection; the next rule then checks each element
            // on its own.
            RuleFor(x => x.Counter).NotNull().NotEmpty();
            RuleFor(x => x.Counter).SetCollectionValidator(new PerformanceCounterPathValidator());
        }

        private class PerformanceCounterPathValidator : AbstractValidator<string>
        {
            public PerformanceCounterPathValidator()
            {
                RuleFor(x => x).Matches(s_counterPathRegex).WithMessage("Must be in format '\\<CounterSet>(<Instance>)\\<CounterName>'. Instance is optional");
            }

            /// <summary>
            /// The path needs a leading backslash, some text, a second backslash and more text.
            /// '\Processor(_Total)\% Processor Time' passes and 'Processor\Time' fails; because
            /// matching is greedy, extra backslash sections also pass.
            /// </summary>
            private static readonly System.Text.RegularExpressions.Regex s_counterPathRegex = 
                new System.Text.RegularExpressions.Regex(@"^\\.+\\.+$", 
                    System.Text.RegularExpressions.RegexOptions.Compiled);
        }
    }

    public class RequestWithReportValidator<T> : AbstractValidator<T> where T : HtmlReportRequest
    {
        System.Text.RegularExpressions.Regex _reInvalidFilePath;

        public RequestWithReportValidator()
        {
            var invalidFilePathChars = new string(Path.GetInvalidPathChars());
            var re = System.Text.RegularExpressions.Regex.Escape(invalidFilePathChars);

            // Assumes 'Report' is a properly quoted filespec.
            _reInvalidFilePath = new System.Text.RegularExpressions.Regex("[" + re + "]",
                System.Text.RegularExpressions.RegexOptions.Compiled);

            // The report path must be non-empty, free of invalid characters, rooted, in an
            // existing directory, and must end in '.html' in any letter case, e.g.
            // 'C:\out\Report.HTML'. The custom message replaces only the suffix check's text.
            RuleFor(x => x.Report)
                .NotEmpty()
                .ValidFilePath()
                .FullPath()
                .DirectoryExists()
                .Must(x => x != null && x.EndsWith(".html", System.StringComparison.OrdinalIgnoreCase))
                .WithMessage("Must have '.html' suffix");
        }
    }

    /// <summary>
    /// Adds nothing, since the base constructor supplies all the report rules.
    /// </summary>
    public class StartSbaServiceRequestValidator : RequestWithReportValidator<StartSbaServiceRequest>
    {
        public StartSbaServiceRequestValidator()
        {
        }
    }

    public class StopSbaServiceRequestValidator : RequestWithReportValidator<StopSbaServiceRequest>
    {
        public StopSbaServiceRequestValidator()
        {
        }
    }

    public class SecurityPolicyApplyRequestValidator : AbstractValidator<SecurityPolicyApplyRequest>
    {
        public SecurityPolicyApplyRequestValidator()
        {
            RuleFor(x => x.SecurityPolicyFile).NotEmpty().FileExists();
        }
    }

    public class SnmpServiceRequestResponseValidator : AbstractValidator<SnmpServiceRequestResponse>
    {
        public SnmpServiceRequestResponseValidator()
        {
            RuleFor(x => x.Agent.Services).LessThan(32);
        }
    }

    public class SyslogConfigRequestValidator : AbstractValidator<SyslogConfigRequestResponse>
    {
        public SyslogConfigRequestValidator()
        {
            // The When condition covers the whole chain, so Server is checked only while IsEnabled
            // is true. WithMessage, by contrast, replaces only the IP check's text.
            RuleFor(x => x.Server).NotNull().NotEmpty()
                .ValidIp4Address()
                .When(x => x.IsEnabled)
                .WithMessage("'{PropertyName}' Value '{PropertyValue}' must be an IP4 address.\n " +
                    "Enter '127.0.0.1' for localhost and configure syslog server to listen on that address (by default it does not!)");    // Setting address to 127.0.0.1 require server's config change. Default doesn't...
            // Port is checked even when IsEnabled is false.
            RuleFor(x => x.Port).InclusiveBetween(1, 65535);
        }
    }
}
