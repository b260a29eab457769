/*
 * Lets a local player sit in, stand in and leave a vehicle's seats, and moves collected scrap from
 * the vehicle to the ship floor. EnterSeat claims a seat, locks the camera, turns off collision
 * between player and truck and broadcasts the seat. After that, LateUpdate pins the body to the
 * seat every frame and forces an exit on death, loss of control or a monster grab. Both exits go
 * through StopSeatAnimation, which releases the shared state in _localSeat and the static
 * LocalHands and LocalDriven. Sending cargo home starts at the button: a client asks the host, the
 * host picks floor spots, and every peer applies those same spots in ApplyHome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
namespace ELNEVEX.MilitaryTruck{ internal partial class TruckController : MonoBehaviour
{
    /// <summary>
    /// Only runs during a store hold. The ratio t is time held over _holdTime, clamped to 0-1. For
    /// example, with a 1.5 s hold and 0.75 s elapsed, t is 0.5 and holdFillAmount is 0.75. HUD
    /// exceptions are caught so a frame never fails here.
    /// </summary>
    internal void LateHoldFill()
    {
        if(!_holding)return;
        HUDManager h=HUDManager.Instance;if(h==null)return;
        float t=Mathf.Clamp01((Time.time-_holdStart)/_holdTime);
        try{
            // holdFillAmount is read as progress over the hold duration while the fill image
            // takes a 0-1 ratio, so multiply by the time this action holds for.
            h.holdFillAmount=t*_holdTime;
            if(h.holdInteractionFillAmount!=null)h.holdInteractionFillAmount.fillAmount=t;
            if(h.holdInteractionCanvasGroup!=null)h.holdInteractionCanvasGroup.alpha=1f;
        }catch{}
    }
    private void ClearHoldFill()
    {
        // _fillShown is reset before the HUD check, so it is cleared even when no HUD exists.
        _fillShown=false;
        HUDManager h=HUDManager.Instance;if(h==null)return;
        try{
            h.holdFillAmount=0f;
            if(h.holdInteractionFillAmount!=null)h.holdInteractionFillAmount.fillAmount=0f;
        }catch{}
    }
    // The driver seat template for the driver, the passenger one for everyone else; each falls back on the other.
    private InteractTrigger Template(Seat s)=>s.IsDriver?(_tune.DriverSeat??_tune.PassengerSeat):(_tune.PassengerSeat??_tune.DriverSeat);
    internal bool TrunkOpen { get; private set; }
    /// <summary>
    /// Any name other than the lid or the tailgate is ignored. The local rotation at registration
    /// is kept as the part's rest pose, and bounds are taken only when a shared mesh exists.
    /// </summary>
    private void RegisterTrunkPart(string name,Transform t)
    {
        MeshFilter mf=t.GetComponent<MeshFilter>();
        if(name=="Trunk_Lid"){
            _trunkLid=t;_trunkRest=t.localRotation;
            if(mf!=null&&mf.sharedMesh!=null)_lidBounds=mf.sharedMesh.bounds;
        }else if(name=="Tailgate"){
            _tailgate=t;_tailRest=t.localRotation;
            if(mf!=null&&mf.sharedMesh!=null)_tailBounds=mf.sharedMesh.bounds;
        }
    }
    private void EnterSeat(PlayerControllerB p,int index)
    {
        // Returns without change if this client already holds a seat, the index is out of range or
        // the seat is taken.
        if(p==null||_localSeat>=0||index<0||index>=_seats.Count||_seats[index].Occupant!=null)return;
        Seat seat=_seats[index];
        InteractTrigger template=Template(seat);
        _localSeat=index;
        seat.Occupant=p;
        // A negative Door means the seat has no door.
        if(seat.Door>=0)SetDoor(seat.Door,false,true);
        if(seat.Standing){
            // The gunner's vertical range is symmetric. A setting of 60 gives a max clamp of -60
            // and a min clamp of 60.
            p.maxVerticalClamp=-Plugin.GunLookUpDown.Value;p.minVerticalClamp=Plugin.GunLookUpDown.Value;
            p.horizontalClamp=0f;p.clampLooking=true;p.ladderCameraHorizontal=0f;
            p.inVehicleAnimation=false;p.Crouch(false);
            // Eye height is the camera's offset from the body projected onto the truck's up axis.
            // The value 2.2 is used when there is no camera.
            _standEyeHeight=p.gameplayCamera!=null?Vector3.Dot(p.gameplayCamera.transform.position-p.transform.position,transform.up):2.2f;
            p.UpdateSpecialAnimationValue(true,(short)transform.eulerAngles.y,0f,false);
            p.inSpecialInteractAnimation=true;
            if(HUDManager.Instance!=null)HUDManager.Instance.ClearControlTips();
            SetPlayerCollision(p,false);
            // The current pose is stored in truck space so LateUpdate can ease the body from where
            // it stood to the seat instead of snapping.
            _seatRootLocal=transform.InverseTransformPoint(p.transform.position);
            _seatRotLocal=Quaternion.Inverse(transform.rotation)*p.transform.rotation;
            _seatEntering=true;_enterTime=Time.time;
            LocalHands=this;
            // Start the gun level with the truck rather than wherever it was left.
            _gunLook=0f;
            // The standing branch returns here. Sit-down animation, item hiding and driver
            // velocity handling below never apply to the gunner, and the gunner never becomes
            // LocalDriven.
            TruckNet.SendSeat(index,p);
            ShowGunnerTips();
            Plugin.Log.LogInfo("Standing in the roof hatch.");return;
        }
        // The template's clamps may come in either order, so take the lower and the higher.
        if((template!=null)&&template.clampLooking){
            // For example, a template with min 60 and max -30 gives nmin -30 and nmax 60.
            float nmin=Mathf.Min(template.minVerticalClamp,template.maxVerticalClamp);
            float nmax=Mathf.Max(template.minVerticalClamp,template.maxVerticalClamp);
            p.maxVerticalClamp=nmin;
            // A truck's windshield is under the camera, so a driver has to be able to lean far
            // forward to see the road. The stock cap would stop them at the horizon.
            p.minVerticalClamp=Mathf.Max(nmax,Plugin.SeatLookDown.Value);
            p.horizontalClamp=template.horizontalClamp;
            p.clampLooking=true;
        }
        p.ladderCameraHorizontal=0f;
        // Without a template, vehicle animation is on by default.
        if(template==null||template.setVehicleAnimation)p.inVehicleAnimation=true;
        // Meshes hidden here are shown again by StopSeatAnimation.
        if(template!=null&&template.hidePlayerItem&&p.currentlyHeldObjectServer!=null)p.currentlyHeldObjectServer.EnableItemMeshes(false);
        p.Crouch(false);
        p.UpdateSpecialAnimationValue(true,(short)transform.eulerAngles.y,0f,false);
        p.inSpecialInteractAnimation=true;
        if(template!=null&&!string.IsNullOrEmpty(template.animationString)&&p.playerBodyAnimator!=null){
            // Clearing both triggers first keeps a queued stop or earlier start from firing after
            // the new start.
            if(!string.IsNullOrEmpty(template.stopAnimationString))p.playerBodyAnimator.ResetTrigger(template.stopAnimationString);
            p.playerBodyAnimator.ResetTrigger(template.animationString);
            p.playerBodyAnimator.SetTrigger(template.animationString);
        }
        {
            if(HUDManager.Instance!=null)HUDManager.Instance.ClearControlTips();
            if(p.playerBodyAnimator!=null){p.playerBodyAnimator.SetFloat("animationSpeed",0.5f);p.playerBodyAnimator.SetInteger("SA_CarAnim",0);}
            if(_tune.Vc!=null&&_tune.Vc.sitDown!=null&&p.movementAudio!=null)p.movementAudio.PlayOneShot(_tune.Vc.sitDown);
        }
        SetPlayerCollision(p,false);
        // A driver who gets in below 3 units/s stops the truck dead, while a faster truck keeps
        // its speed. Clearing _setControlTips makes LateUpdate show the driving tips once for this
        // entry.
        if(seat.IsDriver){_rb.velocity=_rb.velocity.magnitude<3f?Vector3.zero:_rb.velocity;_setControlTips=false;}
        _seatRootLocal=transform.InverseTransformPoint(p.transform.position);
        _seatRotLocal=Quaternion.Inverse(transform.rotation)*p.transform.rotation;
        _seatEntering=true;_enterTime=Time.time;
        LocalHands=this;if(seat.IsDriver)LocalDriven=this;
        TruckNet.SendSeat(index,p);
        Plugin.Log.LogInfo("Sat down in "+seat.Name+".");
    }
    private void ExitSeat(PlayerControllerB p)
    {
        if(_localSeat<0||p==null)return;
        Seat seat=_seats[_localSeat];
        // The driver path cancels any ignition attempt and parks before the seat is released.
        if(seat.IsDriver){CancelTryIgnition();ParkOnDriverExit();}
        StopSeatAnimation(p,seat);
        // Their eyes come from their own camera so this is right no matter how tall the body is.
        Vector3 eye=p.gameplayCamera!=null?p.gameplayCamera.transform.position:p.transform.position+Vector3.up*1.6f;
        // The seat's exit point first, then further out, then the fallbacks; the last is used when nothing is clear.
        Vector3[] cands={
            transform.TransformPoint(L(seat.Exit)),
            transform.TransformPoint(L(seat.Exit.x*1.25f,seat.Exit.y,seat.Exit.z)),
            transform.TransformPoint(L(seat.Exit.x,seat.Exit.y>0f?2.9f:-2.9f,seat.Exit.z)),
            transform.TransformPoint(L(0f,-0.4f,2.1f)),
        };
        // The last candidate is the default and is never ray-checked. Each earlier one is tested
        // from the eye to a point 0.6 above it, and the first clear one wins.
        Vector3 best=cands[cands.Length-1];
        for(int ci=0;ci<cands.Length-1;ci++){
            if(LineBlocked(eye,cands[ci]+Vector3.up*0.6f))continue;
            best=cands[ci];break;
        }
        // Nothing clear: at the very least open the door so they have a chance.
        if(best==cands[cands.Length-1]&&seat.Door>=0)SetDoor(seat.Door,true,true);
        // Collision is restored only after the teleport, so the body cannot collide with the hull
        // on its way out.
        p.TeleportPlayer(best,false,0f,false,true);
        SetPlayerCollision(p,true);
        // Clears any fall state built up before the teleport.
        p.fallValue=0f;p.fallValueUncapped=0f;
        Plugin.Log.LogInfo("Got out of "+seat.Name+".");
    }
    // A straight line from seat to exit, checked for walls, ignoring the truck itself.
    private bool LineBlocked(Vector3 a,Vector3 b)
    {
        // Hits are unordered, but any single blocking hit returns true, so order does not matter.
        // Triggers, the truck's own colliders and its walk colliders are skipped. A hit on the
        // truck's rigidbody also does not block.
        foreach(RaycastHit h in Physics.RaycastAll(a,b-a,Vector3.Distance(a,b),_tune.ExitCarLayerMask,QueryTriggerInteraction.Ignore))
        {
            if(IsOwnCollider(h.collider))continue;
            if(IsWalkCollider(h.collider))continue;
            if(h.rigidbody!=_rb)return true;
        }
        return false;
    }
    private void StopSeatAnimation(PlayerControllerB p,Seat seat)
    {
        InteractTrigger template=Template(seat);
        // Seat state is released and sent to the network first, and the static references are
        // cleared only when they point at this truck.
        seat.Occupant=null;_localSeat=-1;
        TruckNet.SendSeat(-1,p);
        if(LocalDriven==this)LocalDriven=null;
        if(LocalHands==this)LocalHands=null;
        _seatEntering=false;
        if(p.playerBodyAnimator!=null){
            p.playerBodyAnimator.SetInteger("SA_CarAnim",0);
            p.playerBodyAnimator.SetFloat("animationSpeed",1f);
            // Only seated, not standing, templates that ask for a manual stop get the stop
            // trigger.
            if((!seat.Standing)&&template!=null&&template.stopAnimationManually&&!string.IsNullOrEmpty(template.stopAnimationString))p.playerBodyAnimator.SetTrigger(template.stopAnimationString);
        }
        if(p.currentlyHeldObjectServer!=null)p.currentlyHeldObjectServer.EnableItemMeshes(true);
        p.inSpecialInteractAnimation=false;
        // The camera's local angles are reset only if they were clamped.
        if(p.clampLooking&&p.gameplayCamera!=null)p.gameplayCamera.transform.localEulerAngles=Vector3.zero;
        p.clampLooking=false;p.inVehicleAnimation=false;
        p.UpdateSpecialAnimationValue(false,0,0f,false);
        if(HUDManager.Instance!=null){
            // Puts back the held item's tips, or clears the seat tips.
            if(p.isHoldingObject&&p.currentlyHeldObjectServer!=null)p.currentlyHeldObjectServer.SetControlTipsForItem();
            else HUDManager.Instance.ClearControlTips();
        }
        if(p.cursorTip!=null)p.cursorTip.text="";
        if(p.cursorIcon!=null)p.cursorIcon.enabled=false;
        _tipShown=false;
    }
    // Used when the seated player dies, loses control or is taken by a monster.
    internal void ForceExitLocal()
    {
        // Unlike ExitSeat, this neither teleports nor parks; the player stays where they are with
        // collision back on. If the occupant is gone, only the seat index is reset.
        if(_localSeat<0)return;
        Seat seat=_seats[_localSeat];
        PlayerControllerB p=seat.Occupant;
        if(seat.IsDriver)CancelTryIgnition();
        if(p!=null)
        {
            StopSeatAnimation(p,seat);
            SetPlayerCollision(p,true);
        }
        else{seat.Occupant=null;_localSeat=-1;}
    }
    private void LateUpdate()
    {
        // These helpers run every frame whether or not this client is seated.
        FollowMagnet();PlaceRemoteOccupants();PinCargo();CarryLocalWalker();StepAssist();HideGunnerItem();HoldBlind();
        UpdateHoldPose();
        if(_localSeat<0)return;
        Seat seat=_seats[_localSeat];
        PlayerControllerB p=seat.Occupant;
        if(p==null||p.isPlayerDead||!p.isPlayerControlled)
        {
            ForceExitLocal();
            return;
        }
        // A monster grabbing the player takes them straight out of the seat.
        if(p.inAnimationWithEnemy!=null)
        {
            // A standing gunner's gun is stopped before the forced exit.
            if(seat.Standing)StopGun();
            ForceExitLocal();
            // inSpecialInteractAnimation was cleared on the way out; set it back.
            p.inSpecialInteractAnimation=true;
            Plugin.Log.LogInfo("Taken out of the HMMWV by a monster.");
            return;
        }
        // Some other code (the hold-interaction tips, auto-open doors etc.) can clear
        // inSpecialInteractAnimation, which unlocks the player's movement and leaves them
        // free to walk away while their camera and body stay parented to the truck.
        p.inSpecialInteractAnimation=true;
        InteractTrigger template=Template(seat);
        if(!seat.Standing&&((template==null)||template.setVehicleAnimation))p.inVehicleAnimation=true;
        // Place the body so that the camera ends up at the seat's eye point.
        Vector3 target;
        if(seat.Standing)
        {
            // Follow the camera's height above the hull, quickly right after climbing up and slowly after that.
            if(p.gameplayCamera!=null)
            {
                float eyeNow=Vector3.Dot(p.gameplayCamera.transform.position-p.transform.position,transform.up);
                // The eye height moves toward the camera's current height with smoothing that does
                // not depend on frame rate. At 60 fps a rate of 6 moves it about 9.5% per frame,
                // and after 1.2 s the rate drops to 0.8.
                float rate=Time.time-_enterTime<1.2f?6f:0.8f;
                _standEyeHeight=Mathf.Lerp(_standEyeHeight,eyeNow,1f-Mathf.Exp(-Time.deltaTime*rate));
            }
            // The root is the seat's eye point, lowered by the smoothed eye height along the
            // truck's up and raised by GunEyeLift.
            target=L(seat.Eye)-transform.InverseTransformDirection(transform.up)*_standEyeHeight+Vector3.up*GunEyeLift(p);
        }
        else if(seat.HasRoot)target=seat.RootLocal;
        else{
            // The camera offset is taken into truck space. Without a camera, 1.2 straight up is
            // assumed.
            Vector3 eye=p.gameplayCamera!=null?transform.InverseTransformVector(p.gameplayCamera.transform.position-p.transform.position):new Vector3(0f,1.2f,0f);
            // For a moment after sitting down only the camera's height counts.
            if(Time.time-_enterTime<0.15f)eye=new Vector3(0f,eye.y,0f);
            target=L(seat.Eye)-eye;
        }
        // k is about 0.33 at 60 fps, closing a third of the gap each frame. At 20 fps or less it
        // reaches 1 and snaps.
        float k=Mathf.Clamp01(Time.deltaTime*20f);
        _seatRootLocal=Vector3.Lerp(_seatRootLocal,target,k);
        // The gunner's body yaw follows _gunYaw about the truck's up, while seated players ease
        // back to the truck's own rotation.
        if (seat.Standing) { KeepGunnerStanding(p); UpdateGunTraverse(p); UpdateGunFire(p); _seatRotLocal=Quaternion.AngleAxis(_gunYaw,Vector3.up); }
        else _seatRotLocal=Quaternion.Slerp(_seatRotLocal,Quaternion.identity,k);
        // The body is rebuilt from truck space each frame, so it rides with the truck's motion.
        p.transform.SetPositionAndRotation(transform.TransformPoint(_seatRootLocal),transform.rotation*_seatRotLocal);
        p.fallValue=0f;p.fallValueUncapped=0f;
        // _seatEntering lasts 0.45 s after entering.
        if(_seatEntering&&Time.time-_enterTime>0.45f)_seatEntering=false;
        if(seat.IsDriver&&!_setControlTips&&HUDManager.Instance!=null)
        {
            _setControlTips=true;
            // Korean players always get the built-in tips. Others get the configured tooltips,
            // falling back to the built-in ones when none are set.
            string[] tips=Lang.Ko?null:_tune.CarTooltips;
            if(tips==null)tips=Lang.Ko?new[]{"가속 페달: [W]","브레이크 페달: [S]","부스트: [Space]"}:new[]{"Gas pedal: [W]","Brake pedal: [S]","Boost: [Space]"};
            HUDManager.Instance.ChangeControlTipMultiple(tips,false,null);
        }
    }
    /// <summary>
    /// The dictionary holds, for each player, the colliders currently ignored against the set. An
    /// ignore on a player already recorded does nothing. An un-ignore re-enables the recorded pairs
    /// and drops the entry, and an un-ignore on an unknown player does nothing. The snapshot
    /// includes the held item's colliders at ignore time.
    /// </summary>
    private static void SetIgnore(Dictionary<PlayerControllerB,List<Collider>> dict,List<Collider> set,PlayerControllerB p,bool ignore)
    {
        if(dict.TryGetValue(p,out List<Collider> owned))
        {
            if(ignore)return;
            foreach(Collider c in owned)
            {
                if(c==null)continue;
                foreach(Collider mine in set)if(mine!=null)Physics.IgnoreCollision(c,mine,false);
            }
            dict.Remove(p);
        }
        else if(ignore)
        {
            List<Collider> theirs=new List<Collider>(p.GetComponentsInChildren<Collider>(true));
            if(p.currentlyHeldObjectServer!=null)theirs.AddRange(p.currentlyHeldObjectServer.GetComponentsInChildren<Collider>(true));
            foreach(Collider c in theirs)
            {
                if(c==null)continue;
                foreach(Collider mine in set)if(mine!=null)Physics.IgnoreCollision(c,mine,true);
            }
            dict[p]=theirs;
        }
    }
    private void SetPlayerCollision(PlayerControllerB p,bool collide)
    {
        if(p==null)return;
        bool walk=!collide;
        // The main colliders are ignored while seated, whenever the truck has walk colliders, or
        // for remote players when this host owns the physics online.
        bool ignoreBody=walk||_walkColliders.Count>0||(IsPhysicsOwner&&TruckNet.Online&&p!=TruckDebugSpawner.LocalPlayer);
        // Both lists are released before being applied again, so the snapshots pick up current
        // colliders such as a newly held item.
        SetIgnore(_bodyIgnored,_colliders,p,false);SetIgnore(_walkIgnored,_walkColliders,p,false);
        SetIgnore(_bodyIgnored,_colliders,p,ignoreBody);SetIgnore(_walkIgnored,_walkColliders,p,walk);
    }
    private Transform HomeButton()
    {
        // The button is built once and cached. Null is returned while there is no model root or if
        // building threw.
        if(_homeBtn!=null)return _homeBtn;
        if(_modelRoot==null)return null;
        try{
            Vector3 pos=L(0.727f,-2.0548f,0.962f);
            var go=new GameObject("GJ_SendHomeButton");
            Transform t=go.transform;
            t.SetParent(transform,false);t.localPosition=pos;t.localRotation=Quaternion.identity;
            // A yellow bezel with a red round face set into it.
            Part(t,PrimitiveType.Cube,new Vector3(0f,0f,-0.01f),new Vector3(0.27f,0.27f,0.03f),new Color(0.85f,0.68f,0.10f));
            // 0.16 is both the x and z scale, and the 90° turn about x points the round face
            // along z.
            Part(t,PrimitiveType.Cylinder,new Vector3(0f,0f,-0.045f),new Vector3(0.16f,0.025f,0.16f),new Color(0.75f,0.08f,0.06f),Quaternion.Euler(90f,0f,0f));
            _homeBtn=t;
        }catch(Exception e){Plugin.Log.LogWarning("Send-home button: "+e.Message);}
        return _homeBtn;
    }
    private static void Part(Transform parent,PrimitiveType type,Vector3 pos,Vector3 scale,Color color,Quaternion? rot=null)
    {
        GameObject g=GameObject.CreatePrimitive(type);
        // The collider is destroyed so the decoration cannot block players. Object.Destroy takes
        // effect at the end of the frame.
        Collider col=g.GetComponent<Collider>();if(col!=null)UnityEngine.Object.Destroy(col);
        g.transform.SetParent(parent,false);g.transform.localPosition=pos;g.transform.localScale=scale;
        g.transform.localRotation=rot??Quaternion.identity;
        Renderer r=g.GetComponent<Renderer>();if(r!=null)r.sharedMaterial=MakeMat(color);
    }
    private void PressSendHome(PlayerControllerB p)
    {
        // There is a local cooldown of 2 s, and the press needs scrap aboard and the magnet
        // attached. The cooldown time is recorded before the host runs or the request is sent.
        if(Time.time-_sendHomeAt<2f||ScrapAboard()==0||!MagnetAttached)return;
        _sendHomeAt=Time.time;
        if(_oneShotAudio!=null)_oneShotAudio.PlayOneShot(Sfx.TopSwitch(1,true));
        // The host acts directly. A client sends kind 0 with the presser's id, or 0 when there is
        // no player.
        if(TruckNet.IsServer)SendCargoHomeHost(p!=null?p.playerClientId:0);
        else TruckNet.Send(TruckNet.Msg.SendCargoHome,(ref FastBufferWriter w)=>{w.WriteByte(0);w.WriteValueSafe(p!=null?p.playerClientId:0);},true);
    }
    private void SendCargoHomeHost(ulong who)
    {
        StartOfRound sor=StartOfRound.Instance;
        if(sor==null||sor.elevatorTransform==null||!MagnetAttached)return;
        var spots=new List<HomeSpot>();int n=0;
        foreach(CargoItem c in _cargo.ToArray()) // copy: ApplyHome removes from _cargo
        {
            GrabbableObject g=c.Item;
            // Held, deactivated and non-scrap items stay aboard. n counts only placed items and
            // widens the scatter for each one.
            if(g==null||g.deactivated||g.isHeld||g.playerHeldBy!=null||g.itemProperties==null||!g.itemProperties.isScrap)continue;
            spots.Add(new HomeSpot{Id=g.NetworkObjectId,Pos=ShipFloorSpot(sor,n++,spots),Yaw=UnityEngine.Random.Range(0f,360f)});
        }
        if(spots.Count==0)return;
        // The host applies its own spots and then broadcasts them, so every peer uses the same
        // positions and random yaws. The message is kind 1, the presser, a count, and then id,
        // position and yaw for each spot.
        ApplyHome(spots,who);
        if(TruckNet.Online)TruckNet.Send(TruckNet.Msg.SendCargoHome,(ref FastBufferWriter w)=>{w.WriteByte(1);w.WriteValueSafe(who);w.WriteValueSafe(spots.Count);foreach(HomeSpot s in spots){w.WriteValueSafe(s.Id);w.WriteValueSafe(s.Pos);w.WriteValueSafe(s.Yaw);}},true);
        Plugin.Log.LogInfo($"Sent {spots.Count} item(s) from the HMMWV to the ship.");
    }
    internal void NetSendCargoHome(ref FastBufferReader r)
    {
        r.ReadValueSafe(out byte kind);r.ReadValueSafe(out ulong who);
        // Kind 0 is a request and only the server acts on it. A client receiving one ignores it.
        if(kind==0){if(TruckNet.IsServer)SendCargoHomeHost(who);return;}
        r.ReadValueSafe(out int n);
        // Each spot is an id, a position and a yaw: 8+12+4 bytes.
        if(n<0||n>(r.Length-r.Position)/24)return;
        var spots=new List<HomeSpot>(n);
        for(int i=0;i<n;i++){r.ReadValueSafe(out ulong id);r.ReadValueSafe(out Vector3 pos);r.ReadValueSafe(out float yaw);spots.Add(new HomeSpot{Id=id,Pos=pos,Yaw=yaw});}
        ApplyHome(spots,who);
    }
    /// <summary>
    /// Counts held scrap too, while the sending step skips it, so a press can end with nothing
    /// moved.
    /// </summary>
    internal int ScrapAboard()
    {
        int n=0;
        foreach(CargoItem c in _cargo)
        {
            if(c.Item==null||c.Item.deactivated||c.Item.itemProperties==null||!c.Item.itemProperties.isScrap)continue;
            n++;
        }
        return n;
    }
    // A spot on the ship's floor for the next item: scatter across the hull, then drop until
    // something solid is under it, which puts it on whatever the floor happens to be.
    private Vector3 ShipFloorSpot(StartOfRound sor,int i,List<HomeSpot> placed)
    {
        Transform el=sor.elevatorTransform;
        // Without room bounds, a 6×3×10 box around the elevator is used.
        Bounds b=sor.shipInnerRoomBounds!=null?sor.shipInnerRoomBounds.bounds:new Bounds(el.position,new Vector3(6f,3f,10f));
        Vector3 mid=sor.middleOfShipNode!=null?sor.middleOfShipNode.position:b.center;
        for(int tries=0;tries<16;tries++)
        {
            // The scatter radius is 0.25 + 0.06·min(i,12). That gives 0.25 for the first item,
            // 0.55 for the sixth and 0.97 from the thirteenth on.
            Vector2 c=UnityEngine.Random.insideUnitCircle*(0.25f+0.06f*Mathf.Min(i,12));
            Vector3 from=new Vector3(mid.x+c.x,b.max.y-0.2f,mid.z+c.y);
            if(!b.Contains(new Vector3(from.x,b.center.y,from.z)))continue;
            // Each ray starts 0.2 below the top of the bounds and reaches 1 beyond its full
            // height.
            if(!Physics.Raycast(from,Vector3.down,out RaycastHit h,b.size.y+1f,sor.collidersAndRoomMaskAndDefault,QueryTriggerInteraction.Ignore))continue;
            // A hit well above the floor, or on an item, means something is in the way, so try elsewhere.
            if(h.point.y>=b.min.y+1.2f)continue;
            if(h.collider.GetComponentInParent<GrabbableObject>()!=null)continue;
            return el.InverseTransformPoint(h.point);
        }
        // After 16 failed tries, the item goes 0.1 above the bottom of the bounds at the ship's
        // middle. The result is in elevator space.
        return el.InverseTransformPoint(new Vector3(mid.x,b.min.y+0.1f,mid.z));
    }
    // The item stays the same networked object, just parented to the ship now.
    private void ApplyHome(List<HomeSpot> spots,ulong who)
    {
        StartOfRound sor=StartOfRound.Instance;
        NetworkManager nm=NetworkManager.Singleton;
        if(sor==null||sor.elevatorTransform==null)return;
        // The player credited for the move is the presser, or the local player when that id is
        // unknown.
        PlayerControllerB sender=TruckNet.PlayerById(who)??TruckDebugSpawner.LocalPlayer;
        foreach(HomeSpot s in spots)
        {
            GrabbableObject g=null;
            // Ids with no spawned object on this peer are skipped.
            if(nm!=null&&nm.SpawnManager!=null&&nm.SpawnManager.SpawnedObjects.TryGetValue(s.Id,out NetworkObject no)&&no!=null)
                g=no.GetComponent<GrabbableObject>();
            if(g==null)continue;
            // The loop runs backwards so RemoveAt keeps the earlier indices valid. Each matching
            // entry is dropped before removal.
            for(int i=_cargo.Count-1;i>=0;i--)if(_cargo[i].Item==g){DropCargo(_cargo[i]);_cargo.RemoveAt(i);}
            try
            {
                Transform el=sor.elevatorTransform;
                // World position is kept on reparenting, but the local position is set right
                // after.
                g.transform.SetParent(el,true);
                // The drop point is where the object's base goes, not its origin, so lift it by
                // how far its origin sits above its base before placing it.
                float off=g.itemProperties!=null?g.itemProperties.verticalOffset:0f;
                // The offset is applied along the ship's up in elevator space.
                Vector3 local=s.Pos+el.InverseTransformDirection(Vector3.up)*off;
                g.transform.localPosition=local;
                g.transform.rotation=Quaternion.Euler(g.itemProperties!=null?g.itemProperties.restingRotation:Vector3.zero);
                // The resting rotation comes first, then the spot's yaw about world up.
                g.transform.Rotate(Vector3.up,s.Yaw,Space.World);
                // Mark the item as already resting on the floor.
                g.startFallingPosition=local;g.targetFloorPosition=local;
                g.fallTime=1f;g.hasHitGround=true;g.reachedFloorTarget=true;
                g.isInElevator=false;g.isInShipRoom=false;
                // The flags are false during the call and true afterward, so the invoked method
                // sees the item as arriving from outside. The item then ends marked as in the
                // ship.
                if(sender!=null&&_setInElevator!=null)_setInElevator.Invoke(sender,new object[]{true,true,g});
                g.isInElevator=true;g.isInShipRoom=true;
            }catch(Exception e){Plugin.Log.LogWarning("Send to ship: "+e.Message);}
        }
    }
}
}
