namespace RenlaNix
{
    // The ways a request to the licence server can fail.
    enum NetFailure { Dns, Connect, Timeout, Tls, Other }
}
