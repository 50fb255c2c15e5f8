using System;
using System.Text;

namespace Podium.Shared.Utils
{
    /// <summary>
    /// Utility class for decoding Jwt tokens
    /// </summary>
    public class JwtUtil
    {
        /// <summary>
        /// Fast JWT payload decoder without signature verification
        /// </summary>
        public static string DecodeJwtPayload(string token)
        {
            // Decodes the payload only; the signature is never verified.
            var parts = token.Split('.');
            if (parts.Length != 3)
                throw new ArgumentException("Invalid JWT");

            string payload = parts[1];
            // Converts base64url to base64 and pads to a multiple of 4. Example: length 22 gives
            // remainder 2, so "==" is added. Remainder 1 is not valid, and FromBase64String
            // throws.
            payload = payload.Replace('-', '+').Replace('_', '/');
            switch (payload.Length % 4)
            {
                case 2: payload += "=="; break;
                case 3: payload += "="; break;
            }

            var bytes = Convert.FromBase64String(payload);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
