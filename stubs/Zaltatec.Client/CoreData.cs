// Stand-in for the maker's core data library (namespace Zaltatec.Client.Core.Data): the gateway
// host keys.
namespace Zaltatec.Client.Core.Data;

public enum HostKey { LIVE_WEST, STAGE_QA, LOCAL_DEV, AWS_PROD }
