namespace Forge.Engine.Rpf;

public enum RpfEncryption : uint
{
    None = 0,
    Open = 0x4E45504F,
    Aes = 0x0FFFFFF9,
    Ng = 0x0FEFFFFF,
    Cfxp = 0x50584643,
}
