/*
 * Forwards a request whose path has the form /version/f/sessionId to the first registered service
 * whose Version matches the version segment, then turns the upstream reply into a
 * TrouterResponseContext with a UTF-8 encoded body. Each forward gets an id from a counter shared
 * by all calls. reqParams is told before sending and again after the attempt ends, whether it
 * succeeded or threw.
 */
using Common.DataStructures;
using Common.WebSocketTunnel;
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TrouterLibrary.Interfaces;
using TrouterLibrary.Trouter.Services;

namespace TrouterLibrary.Singlehost; 

sealed class ForwarderRequestSender : IRequestSender
{
    private readonly AllServices _allServices;

    public ForwarderRequestSender(AllServices allServices)
    {
        _allServices = allServices;
    }

    /// <summary>
    /// Shared by concurrent calls. Interlocked.Increment at send time gives each forwarded request
    /// a distinct id, starting at 1.
    /// </summary>
    int _requestIdCounter = 0;

    public async Task<TrouterResponseContext> SendDirectlyAsync(Uri targetUri, TrouterRequestContext request, RequestParameters reqParams, CancellationToken cancellationToken)
    {
        // The leading slash yields an empty first element, e.g. "/v2/f/abc" splits to ["", "v2",
        // "f", "abc"]. The length check runs first, so split[2] and split[3] are only read when
        // they exist.
        var split = targetUri.PathAndQuery.Split('/');
        if (split.Length <= 3 || split[2] != "f" || string.IsNullOrEmpty(split[3])) // format of the request path /version/f/sessionId.
        {
            throw new Exception("Wrong request URL " + targetUri.PathAndQuery);
        }
        string version = split[1]; // the first part of the path is the API version.
        string sessionId = split[3]; // the part after "f" is the session ID.

        foreach (var service in _allServices.Services)
        {
            if (version == service.Version)
            {
                var sw = Stopwatch.StartNew();
                int requestId = Interlocked.Increment(ref _requestIdCounter);
                TrouterLibrary.Trouter.Model.UpstreamResponse upResponse = null;
                try {
                    reqParams.BeforeSending(requestId);

                    upResponse = await service.Forward(requestId, sessionId, request.RequestHeaders,
                        request.HttpMethod, request.PathAndQuery, request.RequestBodyAsString, sw,
                        TrouterRequestSource.LiveSend).ConfigureAwait(false);
                    upResponse.PrepareToSend();

                    return new TrouterResponseContext(requestId)
                    {
                        StatusCode = upResponse.Status,
                        Headers = upResponse.Headers,
                        ResponseBody = Encoding.UTF8.GetBytes(upResponse.Body),
                        IsReceivedFromNetwork = true,
                    };
                }
                finally {
                    // Runs on success and on failure. If Forward threw, upResponse is still null,
                    // so 500 is reported as the status.
                    reqParams.AfterSending(requestId, upResponse?.Status ?? 500, 0);
                }
            }
        }

        // Reached only when no service's Version equals the path's version segment.
        throw new Exception("Wrong service version in request URL " + targetUri.PathAndQuery);
    }
}
