/*
 * Checks a two-part signed token of the form "payload.signature" against an RSA public key given
 * as base64url modulus and exponent. The signature is verified over the ASCII bytes of the encoded
 * payload segment. Only after that check passes is the payload decoded as JSON into TokenClaims
 * and tested for expiry, issue time and device binding. Every outcome comes back as a
 * TokenValidationResult: Valid is true only when all checks pass, and Reason holds a table message
 * otherwise. Payload is filled as soon as the signature verifies, even if a later check rejects
 * the token.
 */
using global::System.Runtime.InteropServices;
using global::System.Security.Cryptography;
using global::System.Text;
using global::System.Text.Json;

namespace Licensing;

internal static class TokenVerifier
{
	/// <summary>
	/// String claims default to the same table string that GetStringProperty returns for a missing
	/// property, and numeric claims default to 0.
	/// </summary>
	public sealed class TokenClaims
	{
		[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
		private int version;

		[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
		private string uid = global::App.Text.StringTable.GetString170();

		[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
		private string hwid = global::App.Text.StringTable.GetString170();

		[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
		private string plan = global::App.Text.StringTable.GetString170();

		[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
		private string state = global::App.Text.StringTable.GetString170();

		[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
		private string modules = global::App.Text.StringTable.GetString170();

		[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
		private long iat;

		[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
		private long exp;

		[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
		private string refreshKey = global::App.Text.StringTable.GetString170();

		[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
		private string kid = global::App.Text.StringTable.GetString170();

		public int Version
		{
			get
			{
				return version;
			}
			set
			{
				version = value;
			}
		}

		public string Uid
		{
			get
			{
				return uid;
			}
			set
			{
				uid = value;
			}
		}

		public string Hwid
		{
			get
			{
				return hwid;
			}
			set
			{
				hwid = value;
			}
		}

		public string Plan
		{
			get
			{
				return plan;
			}
			set
			{
				plan = value;
			}
		}

		public string State
		{
			get
			{
				return state;
			}
			set
			{
				state = value;
			}
		}

		public string Modules
		{
			get
			{
				return modules;
			}
			set
			{
				modules = value;
			}
		}

		public long Iat
		{
			get
			{
				return iat;
			}
			set
			{
				iat = value;
			}
		}

		public long Exp
		{
			get
			{
				return exp;
			}
			set
			{
				exp = value;
			}
		}

		public string RefreshKey
		{
			get
			{
				return refreshKey;
			}
			set
			{
				refreshKey = value;
			}
		}

		public string Kid
		{
			get
			{
				return kid;
			}
			set
			{
				kid = value;
			}
		}
	}

	/// <summary>
	/// Valid stays false unless every check passes, and Reason is set only on the failure paths.
	/// </summary>
	public sealed class TokenValidationResult
	{
		[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
		private bool valid;

		[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
		private string reason = global::App.Text.StringTable.GetString170();

		[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
		private TokenClaims payload;

		public bool Valid
		{
			get
			{
				return valid;
			}
			set
			{
				valid = value;
			}
		}

		public string Reason
		{
			get
			{
				return reason;
			}
			set
			{
				reason = value;
			}
		}

		public TokenClaims Payload
		{
			get
			{
				return payload;
			}
			set
			{
				payload = value;
			}
		}
	}

	[StructLayout(LayoutKind.Auto)]
	private struct JsonRootHolder
	{
		public JsonElement Root;
	}

	internal const int IatSkewSeconds = 300;

	public static TokenValidationResult ValidateToken(string token, string hwid)
	{
		// Uses the built-in key, whose modulus and exponent come from the string table as
		// base64url text.
		return ValidateTokenWithKeys(token, hwid, global::App.Text.StringTable.StringAt489(), global::App.Text.StringTable.StringAt490());
	}

	internal static TokenValidationResult ValidateTokenWithKeys(string token, string hwid, string modulus, string exponent)
	{
		TokenValidationResult result = new TokenValidationResult();
		// A blank key part is rejected before any parsing, and so is a modulus that starts with a
		// particular table prefix.
		if (string.IsNullOrWhiteSpace(modulus) || string.IsNullOrWhiteSpace(exponent) || modulus.StartsWith(global::App.Text.StringTable.StringAt491(), global::System.StringComparison.Ordinal))
		{
			result.Reason = global::App.Text.StringTable.StringAt492();
			return result;
		}
		if (string.IsNullOrWhiteSpace(token))
		{
			result.Reason = global::App.Text.StringTable.StringAt493();
			return result;
		}
		try
		{
			// Exactly one dot is required, so a three-part token such as "a.b.c" fails here.
			string[] parts = token.Split('.');
			if (parts.Length != 2)
			{
				result.Reason = global::App.Text.StringTable.StringAt494();
				return result;
			}
			// The signature covers the payload text as sent, so it must be verified before the
			// segment is decoded.
			byte[] bytes = Encoding.ASCII.GetBytes(parts[0]);
			byte[] signature = DecodeBase64Url(parts[1]);
			using RSA rsa = RSA.Create();
			rsa.ImportParameters(new RSAParameters
			{
				Modulus = DecodeBase64Url(modulus),
				Exponent = DecodeBase64Url(exponent)
			});
			if (!rsa.VerifyData(bytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
			{
				result.Reason = global::App.Text.StringTable.StringAt495();
				return result;
			}
			string json = Encoding.UTF8.GetString(DecodeBase64Url(parts[0]));
			TokenClaims claims = ParseClaims(json);
			result.Payload = claims;
			long now = global::System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			// A missing or non-numeric exp reads as 0 and is rejected, so every accepted token
			// carries an expiry.
			if (claims.Exp <= 0)
			{
				result.Reason = global::App.Text.StringTable.StringAt496();
				return result;
			}
			// A token is still accepted at the exact second it expires and rejected one second
			// later.
			if (now > claims.Exp)
			{
				result.Reason = global::App.Text.StringTable.GetString225();
				return result;
			}
			// Up to 300 seconds of clock difference is allowed: with now at 1000, an iat of 1300
			// passes and 1301 fails. An iat of 0 skips the check.
			if (claims.Iat > 0 && claims.Iat > now + 300)
			{
				result.Reason = global::App.Text.StringTable.StringAt497();
				return result;
			}
			// An empty hwid skips device binding. Otherwise the token must name a device, and
			// FirebaseAuthClient.IsHwidListed must accept the caller's hwid against it.
			if (!string.IsNullOrEmpty(hwid))
			{
				if (string.IsNullOrEmpty(claims.Hwid))
				{
					result.Reason = global::App.Text.StringTable.StringAt498();
					return result;
				}
				if (!FirebaseAuthClient.IsHwidListed(claims.Hwid, hwid))
				{
					result.Reason = global::App.Text.StringTable.StringAt499();
					return result;
				}
			}
			result.Valid = true;
			return result;
		}
		catch (global::System.Exception ex)
		{
			// Malformed base64, invalid JSON, key import errors and numbers out of range all end
			// up here as a reason string with the exception message.
			result.Reason = global::App.Text.StringTable.StringAt500() + ex.Message;
			return result;
		}
	}

	private static TokenClaims ParseClaims(string json)
	{
		using global::System.Text.Json.JsonDocument jsonDocument = global::System.Text.Json.JsonDocument.Parse(json);
		JsonRootHolder root = new JsonRootHolder
		{
			Root = jsonDocument.RootElement
		};
		return new TokenClaims
		{
			Version = GetInt32Property(global::App.Text.StringTable.StringAt452(), ref root),
			Uid = GetStringProperty(global::App.Text.StringTable.GetString374(), ref root),
			Hwid = GetStringProperty(global::App.Text.StringTable.StringAt501(), ref root),
			Plan = GetStringProperty(global::App.Text.StringTable.GetString396(), ref root),
			State = GetStringProperty(global::App.Text.StringTable.StringAt502(), ref root),
			Modules = GetStringProperty(global::App.Text.StringTable.GetString386(), ref root),
			Iat = GetInt64Property(global::App.Text.StringTable.StringAt503(), ref root),
			Exp = GetInt64Property(global::App.Text.StringTable.StringAt504(), ref root),
			RefreshKey = GetStringProperty(global::App.Text.StringTable.StringAt505(), ref root),
			Kid = GetStringProperty(global::App.Text.StringTable.StringAt506(), ref root)
		};
	}

	/// <summary>
	/// Maps the base64url alphabet back to standard base64. Lengths with remainder 2 or 3 get a
	/// padding suffix from the string table; a remainder of 1 is left as is and rejected by
	/// Convert.FromBase64String.
	/// </summary>
	private static byte[] DecodeBase64Url(string value)
	{
		value = value.Replace('-', '+').Replace('_', '/');
		switch (value.Length % 4)
		{
		case 2:
			value += global::App.Text.StringTable.StringAt507();
			break;
		case 3:
			value += global::App.Text.StringTable.StringAt508();
			break;
		}
		return global::System.Convert.FromBase64String(value);
	}

	private static string GetStringProperty(string name, ref JsonRootHolder holder)
	{
		// A missing property, or one that is not a JSON string, gives the default table string
		// instead of null.
		if (!holder.Root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
		{
			return global::App.Text.StringTable.GetString170();
		}
		return value.GetString() ?? global::App.Text.StringTable.GetString170();
	}

	private static long GetInt64Property(string name, ref JsonRootHolder holder)
	{
		if (holder.Root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number)
		{
			// A number with a fraction or outside the long range makes GetInt64 throw, and
			// ValidateTokenWithKeys reports that as a failure.
			return value.GetInt64();
		}
		return 0L;
	}

	private static int GetInt32Property(string name, ref JsonRootHolder holder)
	{
		if (holder.Root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number)
		{
			// A number outside the int range or with a fraction throws the same way.
			return value.GetInt32();
		}
		return 0;
	}
}
