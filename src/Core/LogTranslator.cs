/*
 * Maps lines of the scrcpy log to Portuguese explanations and flags the failures the session
 * retries. Explain and ExplainAudio run the same first-match substring search over two separate
 * tables. One table holds general hints, the other holds audio defects that the session keeps as
 * state. IsAudioEncoderFailure and IsVideoFailure are plain checks the session uses to decide
 * whether to kill scrcpy and relaunch with another codec or without video tuning.
 */
using System;

namespace Pelex.Core
{
    /// <summary>
    /// Reconhece no log do scrcpy certos problemas conhecidos e devolve uma explicação em
    /// português claro. O texto original continua disponível, caso alguém queira lê-lo.
    /// </summary>
    public static class LogTranslator
    {
        // Pares com a mensagem nativa (trecho em inglês) e a explicação em português.
        // A primeira da lista que casar com a linha vence, por isso a lista vai do mais
        // específico ao mais genérico.
        private static readonly string[,] Hints =
        {
            { "Device is unauthorized",             "Desbloqueie o celular e aceite o aviso \"Permitir depuração USB\"." },
            { "Could not find any ADB device",      "Nenhum celular encontrado. Confira o cabo ou a rede." },
            { "Could not find ADB device",          "O celular saiu da lista. Reconecte e tente de novo." },
            { "Device could not be connected",      "O celular está conectado, mas não responde. Desbloqueie a tela e tente de novo." },
            { "INJECT_EVENTS",                      "O celular bloqueou o controle pelo PC. Em aparelhos Xiaomi, ligue também \"Depuração USB (configurações de segurança)\"." },
            { "Could not open file for writing",    "Não foi possível criar o arquivo de gravação." },
            { "Server connection failed",           "A conexão com o celular falhou. Desbloqueie a tela e tente de novo." },
            { "Could not initialize SDL audio",     "O PC não tem uma saída de som ativa. Ligue um fone ou caixa de som e tente de novo." },
        };

        // Defeitos de som: a sessão os guarda como estado, em vez de apenas registrá-los no log.
        private static readonly string[,] AudioProblems =
        {
            { "not supported before Android 11",             "Sem som: este celular tem Android 10 ou anterior, que não libera a captura de áudio." },
            { "not supported before Android 13",             "Sem som: manter o áudio também no celular exige Android 13. Desmarque essa opção." },
            { "On Android 11, audio capture must be started","Sem som: no Android 11 a tela precisa estar desbloqueada ao iniciar. Desbloqueie e espelhe de novo." },
            { "Could not capture audio playback",            "Sem som: o celular recusou a captura com cópia do áudio. Desmarque \"Manter o som também no celular\"." },
            { "Demuxer 'audio': stream explicitly disabled", "Sem som: o celular não liberou a captura de áudio." },
        };

        /// <summary>
        /// A explicação para a linha, ou <c>null</c> quando a linha não é um problema conhecido.
        /// </summary>
        public static string Explain(string line)
        {
            // Returns the first hint whose English fragment occurs anywhere in the line, ignoring
            // case. The session keeps only the first hint it sees per process.
            return Find(Hints, line);
        }

        /// <summary>
        /// A explicação de um defeito de SOM, ou <c>null</c> quando a linha não trata disso.
        /// Separada de <see cref="Explain"/> porque o defeito tem de virar estado da sessão:
        /// só avisar no log faria o PC continuar dizendo "Espelhando" enquanto o som não sai.
        /// </summary>
        public static string ExplainAudio(string line)
        {
            // Audio defects live in their own table, so one line can yield both an audio defect
            // and a general hint.
            return Find(AudioProblems, line);
        }

        private static string Find(string[,] table, string line)
        {
            // GetLength(0) is the number of rows; column 0 holds the fragment and column 1 the
            // text. Each log line costs one IndexOf per row, stopping at the first hit.
            for (int i = 0; i < table.GetLength(0); i++)
            {
                // OrdinalIgnoreCase compares characters without culture rules, so "device is
                // unauthorized" in lower case also matches.
                if (line.IndexOf(table[i, 0], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return table[i, 1];
                }
            }
            return null;
        }

        /// <summary>
        /// <c>true</c> quando o celular ou os drivers de som não aceitaram o codec escolhido.
        /// É a única falha de som que vale a pena tentar de novo com outro codec.
        /// </summary>
        public static bool IsAudioEncoderFailure(string line)
        {
            // Unlike Find, these checks use Contains, which is ordinal and case-sensitive, so the
            // fragments must match the log's capitalization exactly.
            return line.Contains("Could not create default audio encoder")
                || line.Contains("Failed to initialize audio/")
                || line.Contains("Audio encoding error");
        }

        /// <summary>
        /// <c>true</c> quando o aparelho não sustenta o vídeo no formato pedido (escolher
        /// H.265 num que só faz H.264, uma taxa que o codificador recusa).
        /// </summary>
        public static bool IsVideoFailure(string line)
        {
            // The session acts on any of these fragments only while tuning is on and within its
            // early window. It then relaunches without H.265 and without the codec options.
            return line.Contains("Capture/encoding error")
                || line.Contains("Could not create default video encoder")
                || line.Contains("Decoder 'video': could not open codec")
                || line.Contains("Decoding (video) failed");
        }
    }
}
