/*
 * Delegate types for delivering HTTP request results and sphere list updates.
 */
using ProtoBuf;
using System.Net;
using System.Net.Http;
using Garvivo.Concepts;

namespace Garvivo.CloudClient
{
    public delegate void CompletionCallback(HttpStatusCode statusCode, object data);
    public delegate void UpdateCallback(SphereList update);
}
