using System;

namespace Seq.Web;

/// <summary>
/// Something the request names doesn't exist; the request is answered with 404.
/// </summary>
class NotFoundException : Exception
{
    public NotFoundException(string message) : base(message)
    {
    }
}
