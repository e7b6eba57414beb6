/*
 * Runs one device HTTP request as a thread-pool work item. The creator supplies the request, a
 * ManualResetEvent, the device, a timeout and the request type, then queues ThreadPoolCallback
 * with a dictionary of mutexes keyed by device GUID. The callback takes the device's mutex when
 * one is listed, sends through an HttpProxy over the device's connection stream, follows at most
 * one redirect and stores the result for DevResponse. The done event is set on every path, so a
 * waiter should read DevResponse only after it is signalled.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Com.HP.App.HPTools.HPDebug;
using Com.HP.App.HPToolkit.HPStreams;
using Com.HP.App.HPToolkit.HPProxy;

using HPServiceCommunicator;

namespace CyvoNex
{
    public abstract partial class HPDevice
    {
        /// <summary>
        /// One HTTP request to a device, run on the thread pool: one request at a
        /// time per device, through the device's connection stream.
        /// </summary>
        public class ProcessDeviceRequest
        {
            private DeviceRequest _request;
            private ManualResetEvent _doneEvent;
            private HPDevice _device;
            private int _timeOut;
            private HttpRequestType _requestType;
            /// <summary>
            /// Null until ThreadPoolCallback assigns it just before the done event is set.
            /// </summary>
            private DeviceResponse _devResponse;

            public ProcessDeviceRequest(DeviceRequest request, ManualResetEvent doneEvent, HPDevice device, int timeOut, HttpRequestType requestType)
            {
                _request = request;
                _doneEvent = doneEvent;
                _device = device;
                _timeOut = timeOut;
                _requestType = requestType;
            }

            public DeviceResponse DevResponse
            {
                get { return _devResponse; }
            }

            /// <summary>
            /// Sends the request and builds DevResponse; the state is the mutex list per device.
            /// </summary>
            public void ThreadPoolCallback(object state)
            {
                Dictionary<string, Mutex> mutexPerDevice = (Dictionary<string, Mutex>)state;
                Mutex deviceMutex = null;
                HPStream connectionStream = null;

                try
                {
                    // A device with no entry in the dictionary runs without a mutex; finally
                    // releases it only when one was taken.
                    if (mutexPerDevice.TryGetValue(_device.DeviceGUID, out deviceMutex))
                    {
                        deviceMutex.WaitOne();
                    }

                    DeviceRequest request = _request;
                    IHttpProxy proxy = new HttpProxy();
                    // Allows one redirect: after the second send the loop breaks whatever the
                    // response, so a second redirect is returned as it stands.
                    bool redirected = false;

                    while (true)
                    {
                        DeviceResponse failure = null;
                        // On failure the device fills failure, which becomes the result; finally
                        // still releases the mutex and sets the event.
                        if (!_device.GetConnectionStream(ref failure, out connectionStream, _timeOut))
                        {
                            _devResponse = failure;
                            return;
                        }

                        DebugOutput.WriteLine("HPDevice.ProcessDeviceRequest: {0} {1}", 3, _requestType, request.RequestUri);
                        proxy.SendRequest(connectionStream, GenerateRequest(request));

                        DeviceRequest redirectedRequest;
                        // For example, a GET answered with a redirect that HandleRedirect accepts
                        // closes this stream, sends redirectedRequest on a fresh one, then leaves
                        // the loop.
                        if (redirected || !_device.HandleRedirect(request, proxy, out redirectedRequest))
                        {
                            break;
                        }

                        _device.GetTreeDataEnd(connectionStream);
                        // Nulled so finally does not end the same stream twice.
                        connectionStream = null;
                        request = redirectedRequest;
                        redirected = true;
                    }

                    _devResponse = new DeviceResponse(proxy.Response.Body, proxy.Response.ResponseCode,
                        (string)proxy.Response.Headers["LOCATION"]);
                }
                catch (Exception e)
                {
                    DebugOutput.WriteLine("HPDevice.ProcessDeviceRequest: exception for {0}: {1}", 3, _request.RequestUri, e.Message);
                    // Any exception becomes the device's 904 response instead of escaping the
                    // thread-pool thread, so the waiter still gets a result.
                    _devResponse = _device.Generate904Response();
                }
                finally
                {
                    if (connectionStream != null)
                    {
                        // The stream is ended before the mutex is released, so the next request
                        // for this device starts only after this one has finished with it.
                        _device.GetTreeDataEnd(connectionStream);
                    }
                    if (deviceMutex != null)
                    {
                        deviceMutex.ReleaseMutex();
                    }
                    _doneEvent.Set();
                }
            }

            private string GenerateRequest(DeviceRequest request)
            {
                // Any type other than POST, PUT or DELETE, GET included, builds a GET request.
                switch (_requestType)
                {
                    case HttpRequestType.HttpPostRequest:
                        return _device.GenerateHttpPostRequest(request);
                    case HttpRequestType.HttpPutRequest:
                        return _device.GenerateHttpPutRequest(request);
                    case HttpRequestType.HttpDeleteRequest:
                        return _device.GenerateHttpDeleteRequest(request);
                    default:
                        return _device.GenerateHttpGetRequest(request);
                }
            }
        }
    }
}
