// A behaviour that receives the model's messages named in CareMessages.
public abstract class ModelMessageCarer : MonoBase
{
    public abstract string[] CareMessages { get; }

    public abstract void UpdateData(string type);

    protected override void Awake()
    {
        base.Awake();
        CommonModel.getInstance().AddCarer(this);
    }

    protected override void OnDestroy()
    {
        CommonModel.getInstance().RemoveCarer(this);
        base.OnDestroy();
    }
}
