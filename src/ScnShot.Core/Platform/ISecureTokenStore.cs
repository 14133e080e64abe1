/*
 * Reads, writes and deletes string values by name; a read may return null.
 */
namespace ScnShot.Core.Platform;

public interface ISecureTokenStore
{
    string? ReadToken(string name);
    void WriteToken(string name, string value);
    void DeleteToken(string name);
}
