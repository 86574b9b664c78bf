/*
 * Validate checks a value; Valid and ErrorInfo then describe that last check.
 */
namespace PrisaDex.NdiGroupEditor.Base
{
    public interface IValidationProvidor<T>
    {
        bool Valid { get; }
        string ErrorInfo { get; }
        bool Validate(T value);
    }
}
