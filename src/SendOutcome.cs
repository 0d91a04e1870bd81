/// <summary>How one usage report went: the server took it, it never left, or no answer confirmed it.</summary>
internal enum SendOutcome
{
    Accepted,
    NotSent,
    Unconfirmed
}
