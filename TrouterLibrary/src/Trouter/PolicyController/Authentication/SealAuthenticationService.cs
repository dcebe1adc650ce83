/*
 * Authenticates a context of any class type through SEAL. An injected parser turns the context
 * into a RequestState. A request carrying neither an Authorization nor a Skypetoken header yields
 * null without calling SEAL. Otherwise SEAL validates the request and a success metric is recorded
 * with the elapsed milliseconds. A SealException is logged, recorded as an error metric with the
 * exception type name, and returned as a failed ValidationResult; any other exception propagates.
 * RetrieveClientIdentity then maps a validation result to a ClientIdentity, either a user identity
 * with an optional tenant or an application's partner id.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.IC3.Auth.Seal.Core;
using Microsoft.IC3.Auth.Seal.Core.Abstractions;
using Microsoft.IC3.Auth.Seal.Core.Exceptions;
using Microsoft.IC3.Auth.Seal.Core.Identity;
using Microsoft.IC3.Auth.Seal.Providers.S2STokens.Policies;
using Microsoft.R9.Extensions.Diagnostics;
using Microsoft.R9.Extensions.Logging;
using Microsoft.R9.Extensions.Metering;
using Microsoft.R9.Extensions.Time;
using TrouterLibrary.Interfaces;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace TrouterLibrary.Trouter.PolicyController.Authentication
{
    public sealed class SealAuthenticationService<TAuthContext>
        : IAuthenticationService<TAuthContext>
        where TAuthContext : class
    {
        /// <summary>
        /// Serves both as the logger category and as the source value on every metric this class
        /// records.
        /// </summary>
        private const string SealAuthenticationServiceName = "SealAuthenticationService";
        private const string MetricResultSuccess = "Success";
        private const string MetricResultError = "Error";

        private readonly IS2SAuth _seal;
        private readonly IRequestStateParser<TAuthContext> _requestStateParser;
        private readonly ClientAuthenticationResultMetric _clientAuthenticationResultMetric;
        private readonly ILogger _logger;

        public SealAuthenticationService(
            IS2SAuth seal,
            IMeter meter,
            IRequestStateParser<TAuthContext> requestStateParser,
            ILoggerFactory loggerFactory)
        {
            _seal = Throws.IfNull(seal, nameof(seal));
            _requestStateParser = Throws.IfNull(requestStateParser, nameof(requestStateParser));
            _logger = Throws.IfNull(loggerFactory, nameof(loggerFactory)).CreateLogger(SealAuthenticationServiceName);
            _clientAuthenticationResultMetric = Metric.CreateClientAuthenticationResultMetric(Throws.IfNull(meter, nameof(meter)));
        }

        /// <summary>
        /// A null result means no token was presented, while a failed result means a token was
        /// presented and rejected.
        /// </summary>
        public async Task<ValidationResult?> AuthenticateAsync(TAuthContext authenticationContext)
        {
            Throws.IfNull(authenticationContext, nameof(authenticationContext));
            
            // Started before parsing, so the recorded duration covers parsing as well as SEAL
            // validation.
            PerfStopwatch stopwatch = PerfStopwatch.StartNew();
            
            try
            {
                // The await sits inside the try so that a SealException raised after the first
                // asynchronous step is still caught here.
                return await AuthenticateAsync(authenticationContext, stopwatch).ConfigureAwait(false);
            }
            catch (SealException sealException)
            {
                return HandleSealException(sealException, stopwatch);
            }
        }

        public IClientIdentity RetrieveClientIdentity(ValidationResult validationResult)
        {
            Throws.IfNull(validationResult, nameof(validationResult));

            // The multi-tenant flag is true only for the Pft protocol.
            bool isMultiTenantedEnabled = S2STokensProtocols.Pft.Equals(validationResult.Protocol);

            var unifiedIdentity = _seal.RetrieveUnifiedIdentity(validationResult);

            // Without an application, the subject is treated as a user: its Skype MRI, plus a
            // tenant id only when the subject is an AAD identity (null otherwise). With an
            // application, its PartnerId is used instead.
            if (unifiedIdentity.Application is null)
            {
                string? tenantId = (unifiedIdentity.Subject as AadSubjectIdentity)?.TenantId;

                return new ClientIdentity(unifiedIdentity.Subject.SkypeIdMri, tenantId, isMultiTenantedEnabled);
            }

            return new ClientIdentity(unifiedIdentity.Application.PartnerId, isMultiTenantedEnabled);
        }

        /// <summary>
        /// Lets callers record results, such as those of their own checks, under their own source
        /// name on the same metric.
        /// </summary>
        public void RecordAuthenticationMetric(long elapsedMilliseconds, string result, string protocol, string errorInfo, string source)
        {
            _clientAuthenticationResultMetric.Record(elapsedMilliseconds, result, protocol, errorInfo, source);
        }

        /// <summary>
        /// True when either header is non-empty; a request with only a Skypetoken header counts as
        /// token-authenticated.
        /// </summary>
        private static bool IsTokenAuthenticated(RequestState requestState)
        {
            return !(string.IsNullOrEmpty(requestState.GetAuthorizationHeaderValue())
                     && string.IsNullOrEmpty(requestState.GetSkypetokenHeaderValue()));
        }

        private async Task<ValidationResult?> AuthenticateAsync(
            TAuthContext authenticationContext,
            PerfStopwatch stopwatch)
        {
            RequestState requestState = _requestStateParser.Parse(authenticationContext);

            if (!IsTokenAuthenticated(requestState))
            {
                // Null, with no metric recorded and no SEAL call.
                return default;
            }

            ValidationResult validationResult = await _seal.ValidateAsync(requestState).ConfigureAwait(false);

            _clientAuthenticationResultMetric.Record(stopwatch.ElapsedMilliseconds, MetricResultSuccess, validationResult.Protocol.Name, string.Empty, SealAuthenticationServiceName);

            return validationResult;
        }

        private ValidationResult? HandleSealException(SealException sealException, PerfStopwatch stopwatch)
        {
            _logger.LogWarning(sealException, sealException.Message);

            _clientAuthenticationResultMetric.Record(
                stopwatch.ElapsedMilliseconds,
                MetricResultError,
                GetProtocol(sealException),
                sealException.GetType().Name,
                SealAuthenticationServiceName);

            return ValidationResult.Fail(sealException);
        }

        /// <summary>
        /// The protocol name is reported only for an ArtifactValidationException that carries an
        /// inbound policy; every other case reports an empty string.
        /// </summary>
        internal static string GetProtocol(SealException sealException)
        {
            return (sealException as ArtifactValidationException)?.InboundPolicy?.Protocol.Name ?? string.Empty;
        }
    }
}
