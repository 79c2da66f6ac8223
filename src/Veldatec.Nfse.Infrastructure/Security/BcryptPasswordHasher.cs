/*
 * Password hashing with BCrypt.Net; the hash string carries its own salt and cost, so Verify needs
 * nothing else.
 */
using Veldatec.Nfse.Application.Abstractions;

namespace Veldatec.Nfse.Infrastructure.Security;

public class BcryptPasswordHasher : IPasswordHasher
{
    public string Hash(string password) => BCrypt.Net.BCrypt.HashPassword(password);

    public bool Verify(string password, string hash) => BCrypt.Net.BCrypt.Verify(password, hash);
}
