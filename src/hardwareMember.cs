namespace HardwareManager
{
    // custom member define for stage with one member
    public enum hardwareMember : int
    {
        /// <summary>
        /// Values are implicit and count up from zero in declaration order, so inserting or
        /// reordering a member renumbers every later one; add new members at the end if the int
        /// value is stored or exchanged.
        /// </summary>
        stageUVOffset,              // Move to the location relative to the UV camera
        stageIROffset,              // Move to the location relative to the IR camera
        stageParXY,                 // Move XY to the location of par
        stageMicronPerStep,         // calculate the length of a step
        stagePosition,              // Move to the designated position
        stageLensOffset,            // Move to the location relative to the Optic Lens
        stageSpeed,                 // Adjust the speed of stage
        stageMoveByKey,             // Move the stage by key press
        stageCapPosition,           // update the captured position
        stopOperation,              // stop operation
        stageIRShotPosition,        // move to IR shot position
        /// <summary>
        /// Its value is 11.
        /// </summary>
        stageIRTopLocate,           // move the stage to locate axis center to top of IR image
        /// <summary>
        /// Last member, so its value is 12.
        /// </summary>
        stagePixelOffset            // offset of the stage in microns
    }
}
