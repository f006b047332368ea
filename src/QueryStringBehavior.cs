/*
 * Replaces webHttp's request formatter so operation arguments are read from the request URI's
 * query string, parsed by HttpUtility.ParseQueryString. Only the request side is overridden, so
 * replies still use WebHttpBehavior's own formatter. The element class lets configuration register
 * the behavior as an extension.
 */
using System;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Web;

namespace LorneRex
{
    // webHttp for Mono's WCF host, which cuts a query value at its first '=' (so a Base64 Token
    // loses its padding): each operation's parameters are read from the query string as ASP.NET parses it.
    public class QueryStringBehavior : WebHttpBehavior
    {
        protected override IDispatchMessageFormatter GetRequestDispatchFormatter(OperationDescription operationDescription, ServiceEndpoint endpoint)
        {
            return new QueryStringFormatter(operationDescription);
        }

        class QueryStringFormatter : IDispatchMessageFormatter
        {
            readonly OperationDescription operation;

            public QueryStringFormatter(OperationDescription operation)
            {
                this.operation = operation;
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                // ParseQueryString drops a leading '?' and splits each pair only at its first '=',
                // so "?Token=ab==" yields Token "ab==".
                var query = HttpUtility.ParseQueryString(message.Headers.To.Query);
                var parts = operation.Messages[0].Body.Parts;
                for (int i = 0; i < parts.Count; i++)
                {
                    // Arguments bind by body-part order and name, always as strings; an absent key
                    // gives null, and a repeated key like "a=1&a=2" gives "1,2".
                    parameters[i] = query[parts[i].Name];
                }
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                throw new NotSupportedException();
            }
        }
    }

    public class QueryStringBehaviorElement : BehaviorExtensionElement
    {
        public override Type BehaviorType => typeof(QueryStringBehavior);

        protected override object CreateBehavior()
        {
            return new QueryStringBehavior();
        }
    }
}
