/*
 * Holds one message's fields; Text numbers Items from 1, joins them with GetString310, and appends
 * Footer after another GetString310.
 */
using System.Linq;
using App.Strings;

namespace App.Signatures {

internal sealed class NumberedMessage {
  internal string ProjectId;
  internal string Channel;
  internal string Version;
  internal string Caption;
  internal string Footer;
  internal string Json;
  internal int Build;
  internal string[] Items;

  internal string Text {
    get {
      return string.Join(StringTable.GetString310(), Items.Select((item, index) => (index + 1).ToString() + StringTable.GetString341() + item)) + StringTable.GetString310() + Footer;
    }
  }
}
}
