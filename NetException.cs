/*
 * Exception types for failed network fetches; the abstract base lets one handler catch both kinds.
 */
using System;

namespace Viewer {
    public abstract class NetException: Exception {
        protected NetException(): base() {}
    }
    public class NetObjectNotFoundException: NetException {
        public NetObjectNotFoundException(): base() {}
    }
    public class NetDownloadException: NetException {
        public NetDownloadException(): base() {}
    }
}
