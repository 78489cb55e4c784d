namespace RENSAREN.Net.BIDHASP.Spoke
{
    /// <summary>
    /// Event handler delegate for when an ID is assigned to the BIDHASPProcess object.
    /// </summary>
    /// <param name="sender">BIDHASPProcess object that has been assigned a new ID.</param>
    /// <param name="e">AssignedIdEventArgs object containing the event data.</param>
    public delegate void AssignedIdHandler(object sender, AssignedIdEventArgs e);
}
