/*
 * Writes a fixed-seed binary model file in a set order: header integers, a constant filter table,
 * a token list, then named tensors. The local helpers share one writer and one random source, so
 * the order of the calls fixes the file's contents.
 */
namespace Engine.Tests;

/// <summary>
/// Writes a tiny whisper model with random weights in the legacy ggml layout (see
/// ../shared/make-tiny-ggml.py): Whisper.net loads it and returns deterministic nonsense segments.
/// </summary>
public static class TinyModel
{
    private const int Vocab = 51865, AudioCtx = 1500, S = 16, TextCtx = 448, Mels = 80;

    public static void Write(string path)
    {
        // Seed 1 makes every run write identical bytes.
        var random = new Random(1);
        using var w = new BinaryWriter(File.Create(path));
        void Ints(params int[] values) { foreach (var v in values) w.Write(v); }
        // Box-Muller transform: 1 - NextDouble stays in (0, 1], so Log never sees zero; the result
        // is scaled to standard deviation 0.2.
        float Normal() => (float)(Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble()) * 0.2);
        void Tensor(string name, int[] dims, bool f16)
        {
            var bytes = System.Text.Encoding.ASCII.GetBytes(name);
            // Each tensor header holds the rank, the name length, and a flag (1 for half-precision
            // values, 0 for float).
            Ints(dims.Length, bytes.Length, f16 ? 1 : 0);
            Ints(dims);
            w.Write(bytes);
            // Writes one value per element, the product of dims: [S, 4 * S] gives 16 * 64 = 1024
            // halves.
            for (long i = dims.Aggregate(1L, (a, d) => a * d); i > 0; i--)
                if (f16) w.Write((Half)Normal()); else w.Write(Normal());
        }
        void Block(string p, bool cross)
        {
            // With cross set, self-attention tensors come first, then the same set under the
            // "cross_" prefix.
            foreach (var prefix in cross ? new[] { "", "cross_" } : [""])
            {
                // The MLP is written once per block, ahead of the self-attention tensors.
                if (prefix == "")
                {
                    Tensor(p + "mlp_ln.weight", [S], false); Tensor(p + "mlp_ln.bias", [S], false);
                    Tensor(p + "mlp.0.weight", [S, 4 * S], true); Tensor(p + "mlp.0.bias", [4 * S], false);
                    Tensor(p + "mlp.2.weight", [4 * S, S], true); Tensor(p + "mlp.2.bias", [S], false);
                }
                var a = p + prefix + "attn";
                Tensor(a + "_ln.weight", [S], false); Tensor(a + "_ln.bias", [S], false);
                Tensor(a + ".query.weight", [S, S], true); Tensor(a + ".query.bias", [S], false);
                // Key has a weight but no bias, unlike query, value and out.
                Tensor(a + ".key.weight", [S, S], true);
                Tensor(a + ".value.weight", [S, S], true); Tensor(a + ".value.bias", [S], false);
                Tensor(a + ".out.weight", [S, S], true); Tensor(a + ".out.bias", [S], false);
            }
        }

        Ints(0x67676d6c, Vocab, AudioCtx, S, 1, 1, TextCtx, S, 1, 1, Mels, 1);
        Ints(Mels, 201);
        // Mels * 201 = 16080 floats, each 0.01.
        for (var i = 0; i < Mels * 201; i++) w.Write(0.01f);
        Ints(50257);
        for (var i = 0; i < 50257; i++)
        {
            // Ids below 256 are single raw bytes; later ids become ASCII "w" plus an offset, so id
            // 300 is "w44".
            var token = i < 256 ? [(byte)i] : System.Text.Encoding.ASCII.GetBytes("w" + (i - 256));
            Ints(token.Length);
            w.Write(token);
        }
        Tensor("encoder.positional_embedding", [S, AudioCtx], false);
        Tensor("encoder.conv1.weight", [3, Mels, S], true); Tensor("encoder.conv1.bias", [1, S], false);
        Tensor("encoder.conv2.weight", [3, S, S], true); Tensor("encoder.conv2.bias", [1, S], false);
        Tensor("encoder.ln_post.weight", [S], false); Tensor("encoder.ln_post.bias", [S], false);
        // The encoder block has no cross-attention; the decoder block at the end does.
        Block("encoder.blocks.0.", false);
        Tensor("decoder.positional_embedding", [S, TextCtx], false);
        Tensor("decoder.token_embedding.weight", [S, Vocab], true);
        Tensor("decoder.ln.weight", [S], false); Tensor("decoder.ln.bias", [S], false);
        Block("decoder.blocks.0.", true);
    }
}
