/*
 * Network mode of the client; Direct is the first member and the default.
 */
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.utils
{
    /// <summary>客户端传输路径的当前运行模式。</summary>
    internal enum ClientNetworkMode
    {
        Direct,
        ProxyFirst
    }
}
