// Stand-in for the Ultima Online client.exe of version 7.0.20.0. The launcher never starts it; it
// only reads its file version to tell which game data the folder holds.
internal static class Client {
    private static void Main() {
    }
}
