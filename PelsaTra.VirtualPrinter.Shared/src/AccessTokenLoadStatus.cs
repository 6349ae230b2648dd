/*
 * Outcomes of loading a stored access token: usable, absent, expired or unreadable.
 */
namespace PelsaTra.VirtualPrinter;

public enum AccessTokenLoadStatus
{
    Available,
    Missing,
    Expired,
    Unreadable
}
