/*
 * Attribute, allowed at most once per field, that attaches an integer order value.
 */
using System;

namespace WindowsPriderix.Services
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class OrderAttribute : Attribute
    {
        public int Order { get; set; }
        public OrderAttribute(int order)
        {
            Order = order;
        }
    }
}
