namespace Calvavio.ErcBasics.Types
{
//  Description of lines in codes of lightbulb type...
//
//  DIMMER
//  One dimmable white channel that does only change it´s brightness level, but no color temperature.
//
//  SINGLE_COLOR
//  One fixed colored (e.g. red, white or blue) channel that can change brightness level only.
//
//  RGB
//  Any RGB lamp with support of red, green and blue component changing.
//
//  RGBW
//  Any RGBW lamp with support of red, green, blue and white component changing.
//
//  RGB_CCT
//  Any RGB+CCT lamp with support of red, green, blue and white component changing.
//  The white component mixes white color sensations of different temperatures linearly depending on
//  it´s level value. The color temperature of the white LEDs may be cold or warm but not in the middle
//  as exlained with CCT().
//
//  CCT
//  A White light that will change just it´s brightness and color temperature depending on applied
//  numbers. The Minimum/Maximum Values of the LEDs may be setup ...
//  * As two monochrome LEDs, one warm temperature and one cold one.
//  * As a LED, that has an intrinsic temperature of its color in the middle, e.g. 4200K, while there
//  is a much cooler and much warmer dye in a small amount, just to shift the overall color temperature.
//
//  Depending on selected mixing mode the two temperatures above will ...
//  * Cross fade in their values, if you only want to change the temperature from cold to warm.
//  * Rather go up and down linearly combined with the master level on the outer range, and get
//        one of their minimal tmperature's in the middle. Thus you may reach a minimal temperature level
//        of lower than 1500K in combination with 100% of light output. We are imitating a red fire light
//        here, that is mostly caused in situations of less and less air-condition, like decay by burning.
//
//  CMY
//  Imitating the CMY color wheel e.g. used with news light in studios and in situations besides the BALT,
//  where you still need a white lamp to not only fade colors but add up their brightness.
//
//  FUNCTION
//  Custom light fixture based on different channel function types.
//
//  POSITION
//  Pan or tilt position, for controlling of moving heads. 
    public enum LightType
    {
        /// <summary>
        /// None is 0 and so the default; the descriptions above explain each kind, and values
        /// follow declaration order.
        /// </summary>
        None,
        Dimmer,
        SingleColor,
        Rgb,
        RgbW,
        RgbCct,
        Cct,
        Cmy,
        Function,
        Position,
        Ultraviolet,
        DayLight,
        HSI,
        NVDP,
        Relay,
        Vibrant,
        Hue,
        HueGradient,
        HueWhite
    }

}
