namespace lable_redo_v4
{
    /// <summary>
    /// Field type. The numbers are stored in the database (sFields.Type), so they must not change.
    /// </summary>
    public enum FieldTypes
    {
        None = 0,
        Text = 1,
        Box = 2,
        Data = 3,
        Reserv1 = 4,
        BarCode = 5,
        Image = 6,
        Reserv2 = 7,
        Reserv3 = 8,
        Reserv4 = 9,
        Graph = 10
    }
}
