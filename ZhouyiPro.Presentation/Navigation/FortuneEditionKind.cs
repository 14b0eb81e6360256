/*
 * Five editions, implicitly numbered 0 (Pro) through 4 (Premium) in order.
 */
namespace ZhouyiPro.Presentation.Navigation;

public enum FortuneEditionKind
{
    Pro,
    Standard,
    Learning,
    Trial,
    Premium
}
