/*
 * Checks that a HtmlReportRequest names a report file that is non-empty, a valid full path in an
 * existing directory, and ends in .html.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using FluentValidation;

namespace TeamsSbaConfig.Model.Requests.Validators
{
    public class HtmlReportRequestValidator : AbstractValidator<HtmlReportRequest>
    {
        private Regex _reInvalidFilePath;
        public HtmlReportRequestValidator()
        {
            Regex.Escape(new string(Path.GetInvalidPathChars()));
            _reInvalidFilePath =
                new Regex(
                    @"[" + Regex.Escape(new string(Path.GetInvalidPathChars()))
                    + @"]",
                    RegexOptions.Compiled);


            // The suffix match ignores case, so a.HTML passes; the null check stops Must from
            // throwing on null, and the custom message covers only this suffix check.
            RuleFor(x => x.Report).NotEmpty().ValidFilePath().FullPath().DirectoryExists()
                .Must(x => x != null && x.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                .WithMessage("Must have '.html' suffix");
        }
    }
}
