/*
 * Marks a send failure that FlushAsync reports and drops instead of retrying.
 */
namespace AuraVS
{
    using System;

    internal sealed class PermanentDeliveryRejectionException : Exception
    {
        internal PermanentDeliveryRejectionException(string message) : base(message)
        {
        }
    }
}
