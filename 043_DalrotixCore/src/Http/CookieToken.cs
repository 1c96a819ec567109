/*
 * Token kinds for cookie parsing. Nothing is 0 and later members count up implicitly, so inserting
 * one renumbers the rest.
 */
namespace Dalrotix.Core.Http
{
	public
	enum CookieToken
	{
		Nothing = 0,
		NameValuePair,
		Attribute,
		EndToken,
		EndCookie,
		End,

		// NameValuePair pseudo tokens
		Equals,
		Comment,
		CommentUrl,
		CookieName,
		Discard,
		Domain,
		Expires,
		MaxAge,
		Path,
		Port,
		Secure,
		HttpOnly,

		// Error
		Unknown,
		Version,
	}
}
