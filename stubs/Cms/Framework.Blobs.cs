// Stand-in for the CMS host program: the EPiServer.Framework.Blobs types that the module calls.
namespace EPiServer.Framework.Blobs;

public class Blob { }
public interface IBlobFactory { }
