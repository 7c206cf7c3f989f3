/*
 * Holds a settings dictionary created empty, with string keys and untyped values, plus a username
 * and a password.
 */
using System.Collections.Generic;

namespace Seq.Api.Model.Settings {
    public class SettingsValuesPart {
        public Dictionary<string, object> Settings { get; set; } = new Dictionary<string, object>();

        public string Username { get; set; }

        public string Password { get; set; }
    }
}
