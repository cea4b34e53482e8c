/*
 * Reads a Source 2 .dem replay. Header checks the magic and gets the footer offset, Footer decodes
 * CDemoFileInfo there, and Run walks every command from byte 16 up to that offset. String-table
 * commands supply the combat-log name list used by Resolve; packet commands go to Packet, which
 * counts embedded messages, writes combat events to events.jsonl and, when asked, all messages to
 * messages.jsonl. Run then writes summary.json and highlights.txt. The fields hold state from one
 * Run, and a second Run on the same instance adds to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Text;
namespace DotaInspector {
internal class Replay { // Extract match details and Dota network messages from a completed .dem.
 private Dictionary<string,long> counts = new Dictionary<string,long>();
 private Dictionary<string,long> kinds = new Dictionary<string,long>();
 private Dictionary<string,object> scoreboard;
 private List<string> names = new List<string>(), deaths = new List<string>(), buys = new List<string>();
 private StreamWriter events, messages;
 private long embedded, eventRows, undecoded;
 /// <summary>
 /// TryGetValue leaves value at 0 for a new key, so the first count stores 1.
 /// </summary>
 private static void Count(Dictionary<string,long> counts, string name) {
  long value; counts.TryGetValue(name, out value);
  counts[name] = value+1;
 }
 private static byte[] Frame(BinaryReader r, uint cmd, uint length) {
  // Each command body is capped at 32 MiB (Blocks.Limit) before allocation, so a corrupt length
  // cannot force a huge buffer.
  if(length > Blocks.Limit) throw Data.Bad("Oversized replay command.");
  byte[] raw = Blocks.Exact(r, (int)length);
  // Bit 64 of the command marks a Snappy-compressed body.
  return (cmd & 64) != 0 ? Blocks.Snappy(raw) : raw;
 }
 private static uint Header(BinaryReader r) {
  if(Encoding.ASCII.GetString(Blocks.Exact(r, 8)) != "PBDEMS2\0") throw Data.Bad("Expected an unpacked Source 2 .dem replay (PBDEMS2).");
  // The first uint32 is the footer offset; the second is read only to advance to byte 16, where
  // commands start.
  uint offset = r.ReadUInt32(); r.ReadUInt32();
  if(offset < 16 || offset >= r.BaseStream.Length) throw Data.Bad("No valid match footer. Download a completed replay.");
  return offset;
 }
 private static Dictionary<string,object> Footer(BinaryReader r, uint offset) {
  r.BaseStream.Position = offset;
  uint cmd = Blocks.Var(r); Blocks.Var(r); uint length = Blocks.Var(r);
  if((cmd & ~64u) != 2) throw Data.Bad("Replay footer does not contain DEM_FileInfo.");
  Cursor cursor = new Cursor(Frame(r, cmd, length));
  var info = Schema.Read("CDemoFileInfo", cursor);
  if(!info.ContainsKey("game_info") || !((Dictionary<string,object>)info["game_info"]).ContainsKey("dota")) throw Data.Bad("This replay has no Dota match information.");
  return info;
 }
 public static Dictionary<string,object> Preview(string file) { using(BinaryReader r = new BinaryReader(File.OpenRead(file))) return Footer(r, Header(r)); }
 public static string Describe(Dictionary<string,object> info) {
  Dictionary<string,object> dota = (Dictionary<string,object>)((Dictionary<string,object>)info["game_info"])["dota"];
  StringBuilder text = new StringBuilder(); object value;
  text.AppendLine("Match " + (dota.TryGetValue("match_id", out value) ? value : "unknown"));
  if(dota.TryGetValue("game_winner", out value)) text.AppendLine("Winner: " + Team(value));
  if(info.TryGetValue("playback_time", out value)) text.AppendLine("Replay length: " + TimeSpan.FromSeconds(Convert.ToDouble(value)).ToString(@"hh\:mm\:ss"));
  if(dota.TryGetValue("player_info", out value)) foreach(Dictionary<string,object> player in (List<object>)value) {
   object team, name, hero; player.TryGetValue("game_team", out team); player.TryGetValue("player_name", out name); player.TryGetValue("hero_name", out hero);
   // npc_dota_hero_axe prints as axe; a missing hero becomes an empty string through
   // string.Concat.
   text.AppendLine(string.Format("{0,-8}  {1}  ·  {2}", Team(team), name, string.Concat(hero).Replace("npc_dota_hero_", "")));
  }
  return text.ToString();
 }
 /// <summary>
 /// Equals compares boxed values, so only a boxed int 2 or 3 is named and any other id prints as
 /// is.
 /// </summary>
 private static string Team(object id) { return Equals(id, 2) ? "Radiant" : (Equals(id, 3) ? "Dire" : Convert.ToString(id)); }
 // Collect the ordered combat-log names from string-table data.
 private void Tables(Cursor table) {
  while(table.Left > 0) {
   int tag = table.Tag();
   // Only field 1 as length-delimited (tag 10) is a table; other fields are skipped by their wire
   // type.
   if(tag != 10) { table.Skip(tag & 7); continue; }
   Cursor item = table.Blob(); Cursor requested = item.Child(1);
   if(requested.Left == 0 || Encoding.UTF8.GetString(requested.B, requested.P, requested.Left) != "CombatLogNames") continue;
   List<string> found = new List<string>();
   while(item.Left > 0) {
    int part = item.Tag();
    // Tag 18 is field 2 as length-delimited; each entry's field 1 is one name, appended in order
    // so its index is the id Resolve looks up.
    if(part != 18) { item.Skip(part & 7); continue; }
    Cursor value = item.Blob().Child(1);
    found.Add(Encoding.UTF8.GetString(value.B, value.P, value.Left));
   }
   // The last CombatLogNames table seen replaces earlier names.
   names = found;
  }
 }
 private void Resolve(Dictionary<string,object> m, string field, string label) {
  object raw; if(!m.TryGetValue(field, out raw) || !(raw is uint)) return;
  // An id outside the list or pointing at an empty name leaves the message without the label
  // field.
  uint id = (uint)raw; if(id < names.Count && names[(int)id].Length > 0) m[label] = names[(int)id];
 }
 private void Packet(Cursor msg, int tick) {
  Bits bits = new Bits(msg.Child(3));
  while(bits.Left >= 8) {
   int id = bits.Id(); if(id == 0) return;
   int size = bits.Size();
   Msg definition; Schema.Messages.TryGetValue(id, out definition);
   string name = definition == null ? "unknown_" + id : definition.Label;
   // Ids 464 through 999 count as combat events and are always decoded and written to
   // events.jsonl.
   bool combat = id >= 464 && id < 1000;
   Count(counts, name); ++embedded;
   Cursor body = bits.Body(size, combat || messages != null);
   if(!combat && messages == null) { continue; } // Unused replay messages need no per-message object.
   var row = Data.Row("source", "replay", "tick", tick, "id", id, "message", name, "bytes", size);
   Dictionary<string,object> decoded = null;
   // A Type of "-" means no schema; such messages and failed decodes fall back to base64 and count
   // as undecoded.
   if(definition != null && definition.Type != "-") {
    try { decoded = Schema.Read(definition.Type, body); row["fields"] = decoded; } catch(InvalidDataException e) { row["decode_error"] = e.Message; }
   }
   if(decoded == null) { row["body_base64"] = body.Base64(); ++undecoded; }
   // A later 558 message replaces the scoreboard from an earlier one.
   if(decoded != null && id == 558) {
    scoreboard = new Dictionary<string,object>();
    string[] fields = { "match_id", "duration", "radiant_team_score", "dire_team_score", "match_outcome", "players" };
    foreach(string field in fields) if(decoded.ContainsKey(field)) scoreboard[field] = decoded[field];
   }
   if(decoded != null && id == 554) {
    Resolve(decoded, "target_name", "target");
    Resolve(decoded, "attacker_name", "attacker");
    Resolve(decoded, "inflictor_name", "inflictor");
    if(decoded.TryGetValue("type", out object kind)) {
     Count(kinds, kind.ToString());
     if(Equals(kind, "DOTA_COMBATLOG_PURCHASE")) { Resolve(decoded, "value", "item");
      // Only the first ten purchases and first ten non-illusion hero deaths with both names
      // resolved are kept.
      if(buys.Count < 10 && decoded.ContainsKey("target") && decoded.ContainsKey("item")) buys.Add("Tick " + tick + "   " + decoded["target"] + " bought " + decoded["item"]); }
     if(Equals(kind, "DOTA_COMBATLOG_DEATH") && deaths.Count < 10 && decoded.ContainsKey("target") && decoded.ContainsKey("attacker") &&
      decoded.ContainsKey("is_target_hero") && Equals(decoded["is_target_hero"], true) &&
      !(decoded.ContainsKey("is_target_illusion") && Equals(decoded["is_target_illusion"], true)))
      deaths.Add("Tick " + tick + "   " + decoded["target"] + " died to " + decoded["attacker"]);
    }
   }
   string line = Data.Json(row);
   if(combat) { events.WriteLine(line); ++eventRows; }
   if(messages != null) messages.WriteLine(line);
  }
 }
 public string Run(string file, string dir, bool all, System.Threading.CancellationToken cancel, Action<string> status) {
  using(BinaryReader r = new BinaryReader(File.OpenRead(file))) {
   // The footer is validated before any output file is opened, then reading restarts at byte 16.
   uint end = Header(r); Dictionary<string,object> info = Footer(r, end); r.BaseStream.Position = 16;
   Dictionary<string,object> header = null; int lastStep = -1; int commands = 0;
   using(events = Outputs.Writer(dir, "events.jsonl"))
   using(messages = all ? Outputs.Writer(dir, "messages.jsonl") : null)
   while(r.BaseStream.Position < end) {
    cancel.ThrowIfCancellationRequested();
    long position = r.BaseStream.Position;
    uint cmd = Blocks.Var(r); int tick = (int)Blocks.Var(r); uint length = Blocks.Var(r);
    // A length reaching past the footer offset stops the read instead of treating footer bytes as
    // commands.
    if(length > end - r.BaseStream.Position) throw Data.Bad("Replay command overlaps match footer.");
    int kind = (int)(cmd & ~64u); ++commands;
    if(kind == 0) break; // DEM_Stop.
    // Kind 1 is parsed as CDemoFileHeader, 6 as string tables, 7 and 8 as packets, and 13 carries
    // both; other kinds are skipped unread.
    if(kind == 1 || kind == 6 || kind == 7 || kind == 8 || kind == 13) {
     Cursor c = new Cursor(Frame(r, cmd, length));
     if(kind == 1) header = Schema.Read("CDemoFileHeader", c);
     else if(kind == 6) Tables(c);
     else if(kind == 13) { Tables(c.Child(1)); Packet(c.Child(2), tick); }
     else Packet(c, tick);
    } else r.BaseStream.Position += length;
    // Status changes only when a new 5 percent band is reached; position 30 of 200 gives step 15,
    // band 3.
    int step = (int)(position * 100 / end);
    if(step/5 != lastStep) { lastStep = step/5; status("Reading replay: " + step + "%"); }
   }
   Dictionary<string,object> report = Data.Row("source", "replay", "file", Path.GetFileName(file), "header", header,
    "file_info", info, "commands_read", commands, "network_messages", embedded,
    "event_rows", eventRows, "raw_fallback_rows", undecoded, "message_counts", counts, "combat_event_counts", kinds);
   if(scoreboard != null) report["scoreboard"] = scoreboard;
   StringBuilder notable = new StringBuilder();
   if(deaths.Count > 0) notable.AppendLine("Hero deaths").AppendLine(string.Join(Environment.NewLine, deaths));
   if(buys.Count > 0) notable.AppendLine("Purchases").AppendLine(string.Join(Environment.NewLine, buys));
   if(notable.Length > 0) Outputs.Save(dir, "highlights.txt", notable.ToString());
   Outputs.Save(dir, "summary.json", Data.Json(report));
   string final = scoreboard != null && scoreboard.ContainsKey("radiant_team_score") && scoreboard.ContainsKey("dire_team_score") ? string.Format("Final score: Radiant {0} – {1} Dire\r\n", scoreboard["radiant_team_score"], scoreboard["dire_team_score"]) : "";
   return Describe(info) + Environment.NewLine + final + string.Format("{0:N0} network messages · {1:N0} Dota event records", embedded, eventRows);
  }
 }
}
}
