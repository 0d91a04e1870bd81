/// <summary>
/// Plain holder for eight string values and one flag. Public getters read them, and internal
/// setters let code in the same assembly fill them. Nothing is validated or defaulted, so each
/// string stays null and the flag false until its setter runs. Every getter and setter is a single
/// field read or write, and no member depends on another, so values can be set in any order and
/// read at any time.
/// </summary>
public sealed class SettingsBag
{
    private string firstText;

    private string secondText;

    private bool enabled;

    private string thirdText;

    private string fourthText;

    private string fifthText;

    private string sixthText;

    private string seventhText;

    private string eighthText;

    public string GetFirstText()
    {
        return firstText;
    }

    internal void SetFirstText(string value)
    {
        firstText = value;
    }

    public string GetSecondText()
    {
        return secondText;
    }

    internal void SetSecondText(string value)
    {
        secondText = value;
    }

    public bool IsEnabled()
    {
        return enabled;
    }

    internal void SetEnabled(bool value)
    {
        enabled = value;
    }

    public string GetThirdText()
    {
        return thirdText;
    }

    internal void SetThirdText(string value)
    {
        thirdText = value;
    }

    public string GetFourthText()
    {
        return fourthText;
    }

    internal void SetFourthText(string value)
    {
        fourthText = value;
    }

    public string GetFifthText()
    {
        return fifthText;
    }

    internal void SetFifthText(string value)
    {
        fifthText = value;
    }

    public string GetSixthText()
    {
        return sixthText;
    }

    internal void SetSixthText(string value)
    {
        sixthText = value;
    }

    public string GetSeventhText()
    {
        return seventhText;
    }

    internal void SetSeventhText(string value)
    {
        seventhText = value;
    }

    public string GetEighthText()
    {
        return eighthText;
    }

    internal void SetEighthText(string value)
    {
        eighthText = value;
    }
}
