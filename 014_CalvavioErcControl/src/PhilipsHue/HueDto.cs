using Calvavio.ErcBasics.Types;
using System;

namespace Calvavio.ErcControl.PhilipsHue;

public class HueLightInfo
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public string HueType { get; set; }

    public LightType LightType { get; set; }

    public DeviceChannel Channel { get; set; }
}

public class HueQueryException : Exception
{
    public HueErrorType Error { get; private set; }

    public HueQueryException(HueErrorType error, string message) : base(message)
    {
        Error = error;
    }

    public HueQueryException(string message) : base(message)
    {
        Error = HueErrorType.Error;
    }
}

public class HueSceneInfo
{
    public Guid Id { get; set; }

    public string Name { get; set; }
}
