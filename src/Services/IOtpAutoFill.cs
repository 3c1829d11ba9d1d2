/*
 * Contract for platform code that captures one-time codes and reports them through a callback.
 */
namespace PrineVex.Services;

public interface IOtpAutoFill
{
    bool IsSupported { get; }

    void Start(Action<string> onCodeReceived);

    void Stop();
}
