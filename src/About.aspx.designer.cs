namespace ThreeDLabManager {
    
    
    public partial class About {
    }
}
