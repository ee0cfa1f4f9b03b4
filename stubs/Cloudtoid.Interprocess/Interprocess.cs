// Stand-in for Cloudtoid.Interprocess (not served here): only the two types the service names.
// WelsaRenService counts its publisher/subscriber pairs and creates none, so they carry no members.
namespace Cloudtoid.Interprocess
{
  public interface IPublisher
  {
  }

  public interface ISubscriber
  {
  }
}
