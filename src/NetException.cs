/*
 * Network error carrying a NetFailure kind that selects the user-facing reason.
 */
using System;

namespace RenlaNix
{
    class NetException : Exception
    {
        public readonly NetFailure Kind;
        public NetException(NetFailure kind, string message, Exception inner) : base(message, inner) { Kind = kind; }
    }
}
