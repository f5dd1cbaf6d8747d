namespace ZalvaNor.Belvora.User
{
	/// <summary>
	/// Gaps between values leave room for new account kinds between existing ones.
	/// </summary>
	public enum UserType : byte
	{
		Unknown = 0,
		/// Self registered user.
		Player = 10,
		/// Company or group. Not a person.
		Licensee = 100,
		/// Private employee account without license access.
		Employee = 150,
		/// Private licensee or employee account with license access (or board member) and administrative privileges.
		Admin = 200,
	}
}
