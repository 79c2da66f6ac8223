/*
 * Declares hashing a password and checking a password against a stored hash.
 */
namespace Veldatec.Nfse.Application.Abstractions;

public interface IPasswordHasher
{
    string Hash(string password);
    bool Verify(string password, string hash);
}
