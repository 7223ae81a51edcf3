/*
 * Presents a socket.io client as an event service. Where turns a named socket event into an
 * observable of events that carry the payload and the acknowledgement callback. Ask sends an event
 * and returns a task completed by the server's acknowledgement. A message whose action is
 * TestPlayerPrepare is instead POSTed over HTTP to the url's /prepare endpoint with the socket's
 * id in a header, and the response body is shaped into the same object[] reply form. Dispose
 * disconnects the socket.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using System.Threading.Tasks;
using SelmeNex.Common.Analyser;
using SelmeNex.Domain.Interfaces.Remote;
using Quobject.SocketIoClientDotNet.Client;

namespace SelmeNex.Domain.Services.Application.Remote
{

    public class SocketIOEventClient : IEventService
    {
        readonly ISocketIOEventServiceClient _socket;
        readonly IHttpClientWithProxyFactory _httpClientFactory;
        readonly string _url;

        public SocketIOEventClient(string url, ISocketIOEventServiceClient socket, IHttpClientWithProxyFactory httpClientFactory)
        {
            _url = url;
            _socket = socket;
            _httpClientFactory = httpClientFactory;
        }

        public IObservable<IEvent> Where(string @event)
        {
            // Each subscription adds its own handler to the socket, and the handler stays
            // registered; disposing the subscription removes nothing.
            return Rxn.Create<IEvent>(o =>
            {
                _socket.On(@event,
                    (ack, obj) =>
                    {
                        o.OnNext(new SocketIoEvent(@event, obj, ack));
                    });
                return Disposable.Empty;
            });
        }

        public Task<object[]> Ask(string @event, params object[] data)
        {
            // Only the first argument is checked for a Msg.
            var msg = data.FirstOrDefault() as Msg;
            if (msg != null && msg.action == RemoteApiEvents.TestPlayerPrepare)
            {
                return InvokeHttpPrepare(msg);
            }
            
            var response = new SocketIOResponse();
            // Each argument goes through ForSocketIO, and the response object is the
            // acknowledgement, so the returned task completes only when the server calls it back.
            _socket.Emit(@event, response, data.Select(d => d.ForSocketIO()).ToArray());
            return response.Task;
        }

        private Task<object[]> InvokeHttpPrepare(Msg msg)
        {
            var httpUrl = _url.TrimEnd('/') + "/prepare";
            // Observable.For over a one-element array runs the chain once with one client from the
            // factory: POST, then EnsureSuccessStatusCode, which fails the task on a non-success
            // status, then read the body and shape it.
            return Observable.For(new[] { _httpClientFactory.Create() }, client =>
                {
                    return
                        Observable.SelectMany(
                            Observable.SelectMany(
                                Observable.SelectMany(
                                    Observable.FromAsync(() =>
                                        {
                                            var content = new StringContent(msg.data.ToJson(), Encoding.UTF8,
                                                "application/json");
                                            content.Headers.Add("id", _socket.Id);
                                            return client.PostAsync(httpUrl, content);
                                        }),
                                    respMsg => Observable.Start(() =>
                                        {
                                            return respMsg.EnsureSuccessStatusCode();
                                        }),
                                    (respMsg, respMsgSuccess) => new {respMsgSuccess, respMsg}),
                                a => Observable.FromAsync(() => a.respMsgSuccess.Content.ReadAsStringAsync()),
                                (a, strResult) => new {a.respMsg, a.respMsgSuccess, strResult}),
                            a =>Observable.Start(() =>
                                {
                                    // A body that looks like a JSON object, e.g. {"a":1}, is
                                    // wrapped as "[{"a":1}]" in a JsonHolder; any other body,
                                    // empty included, comes back as one raw string.
                                    if (!string.IsNullOrEmpty(a.strResult) && a.strResult.StartsWith("{") &&
                                        a.strResult.EndsWith("}"))
                                        return new object[] {new JsonHolder("[" + a.strResult + "]")};
                                    else
                                        return new object[] {a.strResult};
                                }),
                            (a, formatResult) => formatResult);
                }).ToTask();
        }

        public void Dispose()
        {
            _socket.Disconnect();
        }
    }
}
