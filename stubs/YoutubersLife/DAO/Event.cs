// Stand-in for the game's data assembly that holds DAO.Event and DAO.Event_data: plain data types.
namespace DAO
{
    public class Event
    {
        public int Id { get; set; }
        public int Id_event { get; set; }
        public float Day { get; set; }
        public bool Is_game { get; set; }
    }

    public class Event_data
    {
        public int Id { get; set; }
        public float Time { get; set; }
    }
}
