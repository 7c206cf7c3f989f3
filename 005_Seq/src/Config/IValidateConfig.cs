/*
 * Implemented by configuration types that check their own values in Validate.
 */
namespace Seq.Config;

public interface IValidateConfig
{
    void Validate();
}
