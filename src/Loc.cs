/*
 * Loads the customization screen's labels from per-language text files, with built-in English,
 * Portuguese and Spanish defaults. Init creates the translations folder and writes each default
 * file, or appends only the keys it lacks. T is the read path. Each call runs Refresh, which
 * rebuilds the table only when the game's selected language differs from the last one loaded. The
 * rebuild copies the built-in table matching the language-name prefix and overlays key=value lines
 * from that language's file. Init must run before the first T, because Refresh caches the language
 * even when no folder is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ValheimPlayerScaling
{
    // Os textos da tela de customização vêm de arquivos TXT em
    //   BepInEx/config/ValheimPlayerScaling/translations/<Idioma>.txt
    //
    // O nome do arquivo é o idioma do jogo: Localization.instance.GetSelectedLanguage()
    // devolve "Portuguese_Brazilian", "English", "German"... Se alguém traduzir pra
    // outro idioma, é só criar o arquivo com esse nome.
    //
    // Formato das linhas:  chave=texto    (linhas em branco e # viram comentário)
    internal static class Loc
    {
        /// <summary>
        /// Stays null until Init runs. While it is null, Refresh skips file reading and uses only
        /// the built-in tables.
        /// </summary>
        private static string _folder;
        /// <summary>
        /// The language the current table was built for. It starts null, so the first T always
        /// builds a table.
        /// </summary>
        private static string _loadedLang;

        /// <summary>
        /// Sets the line order of written default files and the keys checked when topping up an
        /// existing file. Every built-in dictionary must contain all of these, since texts[k]
        /// indexes them directly.
        /// </summary>
        private static readonly string[] Keys = { "title", "height", "weight", "muscle", "reset" };

        private static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "title",  "Body" },
            { "height", "Height" },
            { "weight", "Weight" },
            { "muscle", "Muscles" },
            { "reset",  "Default" },
        };

        private static readonly Dictionary<string, string> Portuguese = new Dictionary<string, string>
        {
            { "title",  "Corpo" },
            { "height", "Altura" },
            { "weight", "Peso" },
            { "muscle", "Músculos" },
            { "reset",  "Padrão" },
        };

        private static readonly Dictionary<string, string> Spanish = new Dictionary<string, string>
        {
            { "title",  "Cuerpo" },
            { "height", "Altura" },
            { "weight", "Peso" },
            { "muscle", "Músculos" },
            { "reset",  "Restablecer" },
        };

        private static Dictionary<string, string> _current = English;

        internal static void Init(string configFolder)
        {
            // Any IO failure below stops the remaining default files but is only logged, so the
            // plugin still loads with the built-in texts.
            _folder = Path.Combine(configFolder, "translations");
            try
            {
                Directory.CreateDirectory(_folder);
                WriteDefault("English", English);
                WriteDefault("Portuguese_Brazilian", Portuguese);
                WriteDefault("Spanish", Spanish);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Não deu pra criar os arquivos de tradução: " + ex.Message);
            }
        }

        // se o arquivo já existe (com todas as chaves), mantém o que o usuário mudou;
        // se veio de uma versão antiga, só anexa as chaves novas
        private static void WriteDefault(string lang, Dictionary<string, string> texts)
        {
            // An existing file keeps the user's edits. Only keys missing from its non-comment
            // lines are appended. For example, a file holding just title and height gets weight,
            // muscle and reset lines with the built-in texts.
            string path = Path.Combine(_folder, lang + ".txt");
            if (File.Exists(path))
            {
                HashSet<string> have = new HashSet<string>();
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    int i = line.IndexOf('=');
                    // i > 0 rejects lines that begin with '=', since such a line has no key.
                    if (i > 0 && !line.TrimStart().StartsWith("#")) have.Add(line.Substring(0, i).Trim());
                }
                StringBuilder add = new StringBuilder();
                foreach (string k in Keys) if (!have.Contains(k)) add.AppendLine(k + " = " + texts[k]);
                // The leading newline keeps appended keys off an unterminated last line.
                // UTF8Encoding(false) writes no byte-order mark.
                if (add.Length > 0) File.AppendAllText(path, Environment.NewLine + add, new UTF8Encoding(false));
                return;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# ValheimPlayerScaling - " + lang);
            sb.AppendLine("# To translate: copy English.txt, rename it to your game language and translate the right side.");
            sb.AppendLine("# The file name is the language name Valheim uses (see the log: \"ValheimPlayerScaling language\").");
            sb.AppendLine("# Pra traduzir: copie o English.txt, renomeie pro idioma do jogo e traduza o lado direito.");
            sb.AppendLine("# Ex: German.txt, French.txt, Russian.txt, Polish.txt, Portuguese_European.txt");
            sb.AppendLine();
            foreach (string k in Keys) sb.AppendLine(k + " = " + texts[k]);
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        private static string GameLanguage()
        {
            // A missing localization instance, a null language or any exception all fall back to
            // "English".
            try { return Localization.instance == null ? "English" : (Localization.instance.GetSelectedLanguage() ?? "English"); }
            catch { return "English"; }
        }

        private static void Refresh()
        {
            string lang = GameLanguage();
            // T calls Refresh on every lookup, so this early return keeps repeated calls from
            // rereading the file.
            if (lang == _loadedLang) return;
            _loadedLang = lang;

            // The copy keeps file entries from overwriting the built-in dictionaries. Prefix
            // matching sends both Portuguese_Brazilian and Portuguese_European to the Portuguese
            // defaults, and any other language starts from English.
            Dictionary<string, string> dict = new Dictionary<string, string>(lang.StartsWith("Portuguese") ? Portuguese : lang.StartsWith("Spanish") ? Spanish : English);
            string file = _folder != null ? Path.Combine(_folder, lang + ".txt") : null;
            if (file != null && File.Exists(file))
            {
                try
                {
                    int n = 0;
                    foreach (string raw in File.ReadAllLines(file, Encoding.UTF8))
                    {
                        string line = raw.Trim();
                        // Lines are trimmed, then blank lines, '#' lines, lines without a key and
                        // lines with an empty value are skipped, so the default text stays. Only
                        // the first '=' splits, so "reset = A=B" gives the value "A=B". A later
                        // duplicate key wins, and keys outside Keys are kept too.
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        int i = line.IndexOf('=');
                        if (i <= 0) continue;
                        string key = line.Substring(0, i).Trim();
                        string val = line.Substring(i + 1).Trim();
                        if (key.Length == 0 || val.Length == 0) continue;
                        dict[key] = val;
                        n++;
                    }
                    Plugin.Log.LogInfo(string.Format("ValheimPlayerScaling language: {0} ({1} textos de {2})", lang, n, file));
                }
                catch (Exception ex)
                {
                    // If reading fails partway, the entries parsed so far stay in dict, because
                    // _current is still replaced below.
                    Plugin.Log.LogWarning("Erro lendo a tradução '" + file + "': " + ex.Message);
                }
            }
            else
            {
                Plugin.Log.LogInfo("ValheimPlayerScaling language: " + lang + " (sem arquivo " + lang + ".txt em " + _folder + ", usando o padrão)");
            }
            _current = dict;
        }

        internal static string T(string key)
        {
            Refresh();
            string s;
            if (_current.TryGetValue(key, out s)) return s;
            // Falls back to the built-in English text, then to the key itself, so T("foo") returns
            // "foo".
            return English.TryGetValue(key, out s) ? s : key;
        }
    }
}
