using System;

namespace Dramelix.LegacyNode {
/// <summary>
/// A refusal or failure that the node reports by its code alone; the code is also the message.
/// </summary>
public sealed class NodeError : Exception {
 public string Code { get; private set; }
 public NodeError(string code) : base(code) { Code = code; }
}
}
