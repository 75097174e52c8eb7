/// <summary>
/// Shapes for the signed update feed: the outer payload and signature, and the manifest inside.
/// </summary>
internal sealed class UpdateManifest {
    public string Version { get; set; }
    public string Package { get; set; }
    public string Sha256 { get; set; }
}

internal sealed class SignedUpdate {
    public string Payload { get; set; }
    public string Signature { get; set; }
}
