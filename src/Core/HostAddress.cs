/*
 * Parses the phone address the user types into a host and a TCP port, and tells whether a literal
 * IP is public. TryParse first splits off the port: from the bracketed form, from a single colon,
 * or not at all. It then checks the port range and validates the host as IPv6, four-part IPv4 or
 * DNS name. ToString rebuilds the text from the two parts, and IsPublicInternet inspects the
 * address bytes against private and reserved ranges.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Pelex.Core
{
    /// <summary>
    /// Um <c>host:porta</c> do celular na rede, aceitando IPv4, IPv6 e nome de host, com ou
    /// sem colchetes. É o único lugar que conhece esse formato: o restante do aplicativo só
    /// recebe o endereço já separado.
    /// </summary>
    public sealed class HostAddress
    {
        /// <summary>Porta que o <c>adb</c> usa quando o endereço não informa outra.</summary>
        public const int DefaultPort = 5555;

        // Rótulo DNS de até 63 caracteres. Basta para validar a maioria dos nomes manuais.
        private static readonly Regex HostName = new Regex(@"^(?=.{1,253}$)[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?(\.[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)*$");

        /// <summary>Endereço sem a porta e sem colchetes (é o que o <c>adb connect</c> recebe).</summary>
        public string Host { get; private set; }

        /// <summary>Porta TCP. Sempre presente, ainda que o texto a tenha omitido.</summary>
        public int Port { get; private set; }

        public override string ToString()
        {
            string h = Host.IndexOf(':') >= 0 ? "[" + Host + "]" : Host;
            return h + ":" + Port;
        }

        /// <summary>
        /// Interpreta o texto digitado. <paramref name="address"/> só vem preenchido com êxito;
        /// <paramref name="error"/>, apenas com falha. Sem exceção: é entrada do usuário.
        /// </summary>
        public static bool TryParse(string text, out HostAddress address, out string error)
        {
            // Both outputs are cleared first, so every failing return leaves address null and only
            // the message set.
            address = null;
            error = null;
            text = (text ?? "").Trim();

            if (text.Length == 0)
            {
                error = "Digite o IP do celular.";
                return false;
            }

            string host = text;
            string port = null;

            // Bracketed form: "[fe80::1]:6000" gives host fe80::1 and port text 6000, while
            // "[fe80::1]" alone leaves port null, so the default applies.
            if (text[0] == '[')
            {
                // [endereço] ou [endereço]:porta
                int close = text.IndexOf(']');
                if (close < 0)
                {
                    error = "Falta fechar o colchete do endereço IPv6.";
                    return false;
                }
                // An input such as "[]" yields an empty host, which IsValidHost rejects.
                host = text.Substring(1, close - 1);
                string rest = text.Substring(close + 1);
                if (rest.Length > 0)
                {
                    if (rest[0] != ':')
                    {
                        error = "Use o formato [IPv6]:porta.";
                        return false;
                    }
                    port = rest.Substring(1);
                }
            }
            else if (text.IndexOf(':') == text.LastIndexOf(':') && text.IndexOf(':') >= 0)
            {
                // Exatamente um ":" e sem colchetes: é "endereço:porta". Com dois dos
                // pontos só podia ser um IPv6 sem porta, e aí o texto vale inteiro.
                int i = text.IndexOf(':');
                host = text.Substring(0, i);
                port = text.Substring(i + 1);
            }

            // Input without a port gets 5555.
            int portNumber = DefaultPort;
            if (port != null)
            {
                // NumberStyles.None accepts digits only, so "+80" or " 80" fail, and 0 or 65536
                // fail the range check.
                if (!int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out portNumber)
                    || portNumber < 1 || portNumber > 65535)
                {
                    error = "A porta deve ser um número de 1 a 65535.";
                    return false;
                }
            }

            // The host is checked only after the port, so a bad port is reported even when the
            // host is also wrong.
            if (!IsValidHost(host))
            {
                error = "Endereço inválido. Exemplo: 192.168.0.15:5555";
                return false;
            }

            address = new HostAddress { Host = host, Port = portNumber };
            return true;
        }

        private static bool IsValidHost(string host)
        {
            IPAddress ip;

            // Any colon means IPv6 here, since a host:port pair was already split.
            // IPAddress.TryParse alone would also accept IPv4, hence the family check.
            if (host.IndexOf(':') >= 0)
            {
                // IPv6 (os colchetes, quando havia, já foram tirados acima)
                return IPAddress.TryParse(host, out ip)
                    && ip.AddressFamily == AddressFamily.InterNetworkV6;
            }

            if (Regex.IsMatch(host, "^[0-9.]+$"))
            {
                // Parece IPv4. Exige exatamente quatro octetos decimais, para que um
                // literal incompleto ("8.8.9") não passe como endereço.
                return host.Split('.').Length == 4 && IPAddress.TryParse(host, out ip);
            }

            // Anything else, including a name with letters such as phone.local, must match the
            // DNS-name pattern.
            return HostName.IsMatch(host);
        }

        /// <summary>
        /// <c>true</c> quando o endereço é público. Espelhar pela Internet até compila, mas
        /// quase nunca funciona e pode expor o celular — a interface avisa antes de conectar.
        /// </summary>
        public bool IsPublicInternet
        {
            get
            {
                IPAddress ip;
                // A host name is never resolved, so it always counts as not public.
                if (!IPAddress.TryParse(Host, out ip))
                {
                    return false;
                }

                byte[] b = ip.GetAddressBytes();

                // (b[0] & 0xfe) == 0xfc matches first bytes 0xfc and 0xfd, so fd12::1 counts as
                // private.
                if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    // Fora loopback, link local (fe80::/10) e únicos (fc00::/7) só sobra o público.
                    return !IPAddress.IsLoopback(ip) && !ip.IsIPv6LinkLocal && (b[0] & 0xfe) != 0xfc;
                }

                // Faixas privadas, loopback, APIPA e CGNAT (100.64.0.0/10, internas de operadora).
                if (b[0] == 10 || b[0] == 127) return false;
                if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false;
                if (b[0] == 192 && b[1] == 168) return false;
                if (b[0] == 169 && b[1] == 254) return false;
                if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return false;
                // Any IPv4 address outside these ranges is treated as public.
                return true;
            }
        }
    }
}
