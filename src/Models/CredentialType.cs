/*
 * Credential kinds stored as a single byte, with values 0, 1 and 2.
 */
namespace Ixdalin.AmcGateway.Models
{
	public enum CredentialType : byte
	{
		DisplayKey = 0x00,
		FixedKey = 0x01,
		CustomKey = 0x02,
	}
}
