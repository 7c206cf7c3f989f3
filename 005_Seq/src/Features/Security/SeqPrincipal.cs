namespace Seq.Features.Security;

static class SeqPrincipal
{
    public static ISeqPrincipal Public { get; } = new DefaultPublicPrincipal();
}
