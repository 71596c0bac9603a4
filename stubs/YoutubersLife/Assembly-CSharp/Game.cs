// Stand-in for the game's Assembly-CSharp.dll (the game is not on this machine): the game types that
// the 11 fixes look for, with the names and code shapes they expect and plain behaviour.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class Channel
{
    public int Id_youtuber;
    public long Subscribers { get; set; }
}

public class YoutuberDAO
{
    public static List<YoutuberDAO> all = new List<YoutuberDAO>();
    public int Id { get; set; }

    public static YoutuberDAO GetYoutuber(int id)
    {
        return all.Find(y => y.Id == id);
    }

    public int GetReverseRanking()
    {
        return ChannelDAO.GetRanking(this);
    }
}

public class ChannelDAO
{
    public static List<Channel> channels = new List<Channel>();

    public static Channel getBestChannelYoutuber(int id)
    {
        Channel best = null;
        foreach (Channel channel in channels)
        {
            if (channel.Id_youtuber == id && (best == null || channel.Subscribers > best.Subscribers))
                best = channel;
        }
        return best;
    }

    // How many youtubers have a smaller best channel: higher is better.
    public static int GetRanking(YoutuberDAO youtuber)
    {
        Channel own = getBestChannelYoutuber(youtuber.Id);
        long subscribers = own == null ? 0 : own.Subscribers;
        int below = 0;
        foreach (YoutuberDAO other in YoutuberDAO.all)
        {
            Channel best = getBestChannelYoutuber(other.Id);
            if (best != null && best.Subscribers < subscribers)
                below++;
        }
        return below;
    }
}

public class EventDAO
{
    public enum EType { Discoteca, Concierto1, Concierto2, Concierto3 }

    public static Dictionary<int, DAO.Event_data> data = new Dictionary<int, DAO.Event_data>();

    public static DAO.Event_data GetEventData(int id)
    {
        DAO.Event_data found;
        return data.TryGetValue(id, out found) ? found : null;
    }
}

public class Concert
{
    public int Id_organizer { get; set; }
}

public class Story
{
    public bool accepted;

    public virtual void AcceptStory()
    {
        accepted = true;
    }
}

public class StoryEventConcert : Story
{
    public Concert concert;
    public int maxRankingMid;
    public EventDAO.EType tipoConcierto;

    public override void AcceptStory()
    {
        base.AcceptStory();
        int ranking = ChannelDAO.GetRanking(YoutuberDAO.GetYoutuber(concert.Id_organizer));
        if (ranking >= maxRankingMid)
            tipoConcierto = EventDAO.EType.Concierto2;
        else
            tipoConcierto = EventDAO.EType.Concierto1;
    }
}

public class StoryEventConcertPublico : Story
{
    public Concert concert;
    public int maxRankingSmall;
    public EventDAO.EType tipoConcierto;
    public bool bigStage;

    public void CreateStory()
    {
        bigStage = ChannelDAO.GetRanking(YoutuberDAO.GetYoutuber(concert.Id_organizer)) >= maxRankingSmall;
    }

    public override void AcceptStory()
    {
        base.AcceptStory();
    }
}

public class Cloth_color
{
    public int Id { get; set; }
}

public class Outfit
{
    public int Id_color { get; set; }
    public int Id_color2 { get; set; }
}

public class VideoMakerModa
{
    public static Cloth_color GetColor(int id)
    {
        return new Cloth_color { Id = id };
    }

    // Whether the worn colour is the chosen total-look colour.
    public bool IsTotalLook(Outfit outfit)
    {
        Cloth_color color2 = GetColor(outfit.Id_color2);
        Cloth_color worn = GetColor(outfit.Id_color);
        if (worn == null || color2 == null)
            return false;
        return worn.Id == worn.Id;
    }
}

public class NotificationData
{
    public float waitTime;
}

public class Notification
{
    public float Waittime { get; set; }
}

public class UINotificationBox
{
    public NotificationData data = new NotificationData();

    public void Save(Notification notification)
    {
        notification.Waittime = notification.Waittime;
    }
}

public class UIController
{
    public static UIController instance { get; set; } = new UIController();
    public int pc_group_selected;
}

public static class DropdownExtensions
{
    public static void ClearAndAddOptions(this Dropdown dropdown, List<string> options)
    {
        dropdown.ClearOptions();
        dropdown.AddOptions(options);
    }
}

public class UIVideoCreativity
{
    public Dropdown dropPCGroups;
    public List<string> stations = new List<string>();

    public void setPCGroup()
    {
        List<string> names = new List<string>(stations);
        dropPCGroups.ClearAndAddOptions(names);
    }
}

public class Youtuber
{
    public long Subscribers;
}

public class StoryMakeVideoOutside
{
    public Youtuber youtuber;
    public int result;

    public void CheckCompleteStory()
    {
        int change = result * 100;
        change = Mathf.Max(-10000, change);
        youtuber.Subscribers += change;
    }
}

public class StoryMakeVideoCocinaOutside
{
    public Youtuber youtuber;
    public int result;

    public void CheckCompleteStory()
    {
        int change = result * 50;
        change = Mathf.Max(-10000, change);
        youtuber.Subscribers += change;
    }
}

public class UIRadioPrefab : MonoBehaviour
{
    public GameObject fullSlot;
    public GameObject buttons;

    public void onPointerEnter()
    {
        buttons.SetActive(true);
    }

    public void onPointerExit()
    {
        buttons.SetActive(false);
    }
}

public class Video
{
    public int youtuberID;
}

public class ColaboratorManager
{
    public int youtuberID;
    public bool rendering;
    public List<Video> videos = new List<Video>();

    public bool IsComputerRenderingOrUploading()
    {
        return rendering;
    }

    public Video CreateVideo(int id)
    {
        Video video = new Video { youtuberID = id };
        videos.Add(video);
        return video;
    }
}

public class AI_Colaborator
{
    public ColaboratorManager manager;
    public bool editing;
    public bool idle;
    public object currentAction { get; set; }

    public void NewAction()
    {
        if (manager.IsComputerRenderingOrUploading())
            return;
        if (editing)
        {
            manager.CreateVideo(manager.youtuberID);
            return;
        }
        if (currentAction != null)
            return;
        idle = true;
    }
}

public static class Loader
{
    public static bool inHouse;

    public static bool IsInHouse()
    {
        return inHouse;
    }
}

public class SubscriberTrophies
{
    public Youtuber youtuber;
    public int awarded;

    public void DailyCheck()
    {
        if (youtuber.Subscribers >= 100000 && awarded == 0)
            awarded = 1;
    }
}

public class Narrativa
{
    public int notGoing;

    public void OnEventNotGoingEvent(bool going)
    {
        if (!going)
            notGoing++;
    }
}

public class Engine
{
    private static Engine current = new Engine();
    public float current_day;
    public Narrativa narrativa = new Narrativa();

    public static Engine Get()
    {
        return current;
    }
}

public class ScheduledEvent
{
    public DAO.Event evt;
}

public class Events
{
    public Queue<ScheduledEvent> upcoming = new Queue<ScheduledEvent>();
    public List<int> cancelled = new List<int>();
    public List<int> attended = new List<int>();

    public void PlayerCancelledEvent(int id)
    {
        cancelled.Add(id);
    }

    private void letsParty(DAO.Event evt)
    {
        attended.Add(evt.Id);
    }

    public void Update()
    {
        ScheduledEvent next = upcoming.Count > 0 ? upcoming.Dequeue() : null;
        if (next != null)
            letsParty(next.evt);
    }
}
