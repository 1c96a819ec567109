/*
 * Creates the Quartz ADO job store tables, indexes and cleanup triggers in a SQLite database by
 * running one multi-statement script over a single connection. Every statement carries IF NOT
 * EXISTS, so a second run over a file that already holds the schema leaves it as it is, and only
 * objects that are missing get added. An existing table is never altered, so a column change in
 * the script does not reach databases built earlier. QuartzDependencyInjection builds the argument
 * as Data Source plus a quartz.db path, and the QRTZ_ names match the table prefix set in its job
 * store properties.
 */
namespace Dalrotix.JobScheduler.Common.Persistence;

using System.Data.Common;

using Dalrotix.Data.Sqlite;

/// <summary>
/// Static and stateless: nothing is kept between calls, so each call opens and closes its own
/// connection.
/// </summary>
public static class SqliteDatabaseMigrator
{
    /// <summary>
    /// Expects a Microsoft.Data.Sqlite connection string such as Data Source=quartz.db, and returns
    /// normally only once every statement has run. Whatever opening or executing throws reaches the
    /// caller, since nothing here catches it. This code begins no transaction, so nothing here
    /// rolls back statements that ran before a failing one; because of IF NOT EXISTS, calling again
    /// after the cause is gone finishes the rest without touching what already exists.
    /// </summary>
    public static void BuildDatabaseSchema(string dataSource)
    {
        // Declared before the command, so under using declarations it is disposed after the
        // command when the method ends, in reverse order of declaration.
        using var sqliteConnection = new Microsoft.Data.Sqlite.SqliteConnection(dataSource);
        // OpenConnection comes from the Dalrotix.Data.Sqlite extensions, not from SqliteConnection
        // itself.
        sqliteConnection.OpenConnection();

        // Microsoft.Data.Sqlite runs a CommandText that holds several semicolon-separated
        // statements one after another, which lets the whole schema go through this single
        // command; it takes no parameters because the script is fixed DDL.
        using var createTablesCommand = sqliteConnection.CreateCommand();
        // Parent tables come before their children: QRTZ_JOB_DETAILS before QRTZ_TRIGGERS, which
        // the BLOB, CRON, SIMPLE and SIMPROP tables reference by its full primary key. Every
        // primary key and index begins with SCHED_NAME, so several scheduler names can share one
        // file without clashing. SQLite ignores the NVARCHAR lengths, so they cap nothing. The
        // closing DELETE triggers remove the matching detail rows whenever a QRTZ_TRIGGERS row is
        // deleted, whether or not foreign key enforcement is on; deleting the WeeklyJob trigger,
        // for instance, also drops its QRTZ_CRON_TRIGGERS row holding 0 15 9 ? * MON.
        createTablesCommand.CommandText =
            """
            CREATE TABLE IF NOT EXISTS QRTZ_CALENDARS
            (
                SCHED_NAME    NVARCHAR(120) not null,
                CALENDAR_NAME NVARCHAR(200) not null,
                CALENDAR      BLOB          not null,
                primary key (SCHED_NAME, CALENDAR_NAME)
            );

            CREATE TABLE IF NOT EXISTS QRTZ_FIRED_TRIGGERS
            (
                SCHED_NAME        NVARCHAR(120) not null,
                ENTRY_ID          NVARCHAR(140) not null,
                TRIGGER_NAME      NVARCHAR(150) not null,
                TRIGGER_GROUP     NVARCHAR(150) not null,
                INSTANCE_NAME     NVARCHAR(200) not null,
                FIRED_TIME        BIGINT        not null,
                SCHED_TIME        BIGINT        not null,
                PRIORITY          INTEGER       not null,
                STATE             NVARCHAR(16)  not null,
                JOB_NAME          NVARCHAR(150),
                JOB_GROUP         NVARCHAR(150),
                IS_NONCONCURRENT  BIT,
                REQUESTS_RECOVERY BIT,
                primary key (SCHED_NAME, ENTRY_ID)
            );

            CREATE INDEX IF NOT EXISTS idx_qrtz_ft_inst_job_req_rcvry
                on QRTZ_FIRED_TRIGGERS (SCHED_NAME, INSTANCE_NAME, REQUESTS_RECOVERY);

            CREATE INDEX IF NOT EXISTS idx_qrtz_ft_j_g
                on QRTZ_FIRED_TRIGGERS (SCHED_NAME, JOB_NAME, JOB_GROUP);

            CREATE INDEX IF NOT EXISTS idx_qrtz_ft_jg
                on QRTZ_FIRED_TRIGGERS (SCHED_NAME, JOB_GROUP);

            CREATE INDEX IF NOT EXISTS idx_qrtz_ft_t_g
                on QRTZ_FIRED_TRIGGERS (SCHED_NAME, TRIGGER_NAME, TRIGGER_GROUP);

            CREATE INDEX IF NOT EXISTS idx_qrtz_ft_tg
                on QRTZ_FIRED_TRIGGERS (SCHED_NAME, TRIGGER_GROUP);

            CREATE INDEX IF NOT EXISTS idx_qrtz_ft_trig_inst_name
                on QRTZ_FIRED_TRIGGERS (SCHED_NAME, INSTANCE_NAME);

            CREATE TABLE IF NOT EXISTS QRTZ_JOB_DETAILS
            (
                SCHED_NAME        NVARCHAR(120) not null,
                JOB_NAME          NVARCHAR(150) not null,
                JOB_GROUP         NVARCHAR(150) not null,
                DESCRIPTION       NVARCHAR(250),
                JOB_CLASS_NAME    NVARCHAR(250) not null,
                IS_DURABLE        BIT           not null,
                IS_NONCONCURRENT  BIT           not null,
                IS_UPDATE_DATA    BIT           not null,
                REQUESTS_RECOVERY BIT           not null,
                JOB_DATA          BLOB,
                primary key (SCHED_NAME, JOB_NAME, JOB_GROUP)
            );

            CREATE INDEX IF NOT EXISTS idx_qrtz_j_grp
                on QRTZ_JOB_DETAILS (SCHED_NAME, JOB_GROUP);

            CREATE INDEX IF NOT EXISTS idx_qrtz_j_req_recovery
                on QRTZ_JOB_DETAILS (SCHED_NAME, REQUESTS_RECOVERY);

            CREATE TABLE IF NOT EXISTS QRTZ_LOCKS
            (
                SCHED_NAME NVARCHAR(120) not null,
                LOCK_NAME  NVARCHAR(40)  not null,
                primary key (SCHED_NAME, LOCK_NAME)
            );

            CREATE TABLE IF NOT EXISTS QRTZ_PAUSED_TRIGGER_GRPS
            (
                SCHED_NAME    NVARCHAR(120) not null,
                TRIGGER_GROUP NVARCHAR(150) not null,
                primary key (SCHED_NAME, TRIGGER_GROUP)
            );

            CREATE TABLE IF NOT EXISTS QRTZ_SCHEDULER_STATE
            (
                SCHED_NAME        NVARCHAR(120) not null,
                INSTANCE_NAME     NVARCHAR(200) not null,
                LAST_CHECKIN_TIME BIGINT        not null,
                CHECKIN_INTERVAL  BIGINT        not null,
                primary key (SCHED_NAME, INSTANCE_NAME)
            );

            CREATE TABLE IF NOT EXISTS QRTZ_TRIGGERS
            (
                SCHED_NAME     NVARCHAR(120) not null,
                TRIGGER_NAME   NVARCHAR(150) not null,
                TRIGGER_GROUP  NVARCHAR(150) not null,
                JOB_NAME       NVARCHAR(150) not null,
                JOB_GROUP      NVARCHAR(150) not null,
                DESCRIPTION    NVARCHAR(250),
                NEXT_FIRE_TIME BIGINT,
                PREV_FIRE_TIME BIGINT,
                PRIORITY       INTEGER,
                TRIGGER_STATE  NVARCHAR(16)  not null,
                TRIGGER_TYPE   NVARCHAR(8)   not null,
                START_TIME     BIGINT        not null,
                END_TIME       BIGINT,
                CALENDAR_NAME  NVARCHAR(200),
                MISFIRE_INSTR  INTEGER,
                JOB_DATA       BLOB,
                primary key (SCHED_NAME, TRIGGER_NAME, TRIGGER_GROUP),
                foreign key (SCHED_NAME, JOB_NAME, JOB_GROUP) references QRTZ_JOB_DETAILS
            );

            CREATE TABLE IF NOT EXISTS QRTZ_BLOB_TRIGGERS
            (
                SCHED_NAME    NVARCHAR(120) not null,
                TRIGGER_NAME  NVARCHAR(150) not null,
                TRIGGER_GROUP NVARCHAR(150) not null,
                BLOB_DATA     BLOB,
                primary key (SCHED_NAME, TRIGGER_NAME, TRIGGER_GROUP),
                foreign key (SCHED_NAME, TRIGGER_NAME, TRIGGER_GROUP) references QRTZ_TRIGGERS
                    on delete cascade
            );

            CREATE TABLE IF NOT EXISTS QRTZ_CRON_TRIGGERS
            (
                SCHED_NAME      NVARCHAR(120) not null,
                TRIGGER_NAME    NVARCHAR(150) not null,
                TRIGGER_GROUP   NVARCHAR(150) not null,
                CRON_EXPRESSION NVARCHAR(250) not null,
                TIME_ZONE_ID    NVARCHAR(80),
                primary key (SCHED_NAME, TRIGGER_NAME, TRIGGER_GROUP),
                foreign key (SCHED_NAME, TRIGGER_NAME, TRIGGER_GROUP) references QRTZ_TRIGGERS
                    on delete cascade
            );

            CREATE TABLE IF NOT EXISTS QRTZ_SIMPLE_TRIGGERS
            (
                SCHED_NAME      NVARCHAR(120) not null,
                TRIGGER_NAME    NVARCHAR(150) not null,
                TRIGGER_GROUP   NVARCHAR(150) not null,
                REPEAT_COUNT    BIGINT        not null,
                REPEAT_INTERVAL BIGINT        not null,
                TIMES_TRIGGERED BIGINT        not null,
                primary key (SCHED_NAME, TRIGGER_NAME, TRIGGER_GROUP),
                foreign key (SCHED_NAME, TRIGGER_NAME, TRIGGER_GROUP) references QRTZ_TRIGGERS
                    on delete cascade
            );

            CREATE TABLE IF NOT EXISTS QRTZ_SIMPROP_TRIGGERS
            (
                SCHED_NAME    NVARCHAR(120) not null,
                TRIGGER_NAME  NVARCHAR(150) not null,
                TRIGGER_GROUP NVARCHAR(150) not null,
                STR_PROP_1    NVARCHAR(512),
                STR_PROP_2    NVARCHAR(512),
                STR_PROP_3    NVARCHAR(512),
                INT_PROP_1    INT,
                INT_PROP_2    INT,
                LONG_PROP_1   BIGINT,
                LONG_PROP_2   BIGINT,
                DEC_PROP_1    NUMERIC,
                DEC_PROP_2    NUMERIC,
                BOOL_PROP_1   BIT,
                BOOL_PROP_2   BIT,
                TIME_ZONE_ID  NVARCHAR(80),
                primary key (SCHED_NAME, TRIGGER_NAME, TRIGGER_GROUP),
                foreign key (SCHED_NAME, TRIGGER_NAME, TRIGGER_GROUP) references QRTZ_TRIGGERS
                    on delete cascade
            );

            CREATE INDEX IF NOT EXISTS idx_qrtz_t_c
                on QRTZ_TRIGGERS (SCHED_NAME, CALENDAR_NAME);

            CREATE INDEX IF NOT EXISTS idx_qrtz_t_g
                on QRTZ_TRIGGERS (SCHED_NAME, TRIGGER_GROUP);

            CREATE INDEX IF NOT EXISTS idx_qrtz_t_j
                on QRTZ_TRIGGERS (SCHED_NAME, JOB_NAME, JOB_GROUP);

            CREATE INDEX IF NOT EXISTS idx_qrtz_t_jg
                on QRTZ_TRIGGERS (SCHED_NAME, JOB_GROUP);

            CREATE INDEX IF NOT EXISTS idx_qrtz_t_n_g_state
                on QRTZ_TRIGGERS (SCHED_NAME, TRIGGER_GROUP, TRIGGER_STATE);

            CREATE INDEX IF NOT EXISTS idx_qrtz_t_n_state
                on QRTZ_TRIGGERS (SCHED_NAME, TRIGGER_NAME, TRIGGER_GROUP, TRIGGER_STATE);

            CREATE INDEX IF NOT EXISTS idx_qrtz_t_next_fire_time
                on QRTZ_TRIGGERS (SCHED_NAME, NEXT_FIRE_TIME);

            CREATE INDEX IF NOT EXISTS idx_qrtz_t_nft_misfire
                on QRTZ_TRIGGERS (SCHED_NAME, MISFIRE_INSTR, NEXT_FIRE_TIME);

            CREATE INDEX IF NOT EXISTS idx_qrtz_t_nft_st
                on QRTZ_TRIGGERS (SCHED_NAME, TRIGGER_STATE, NEXT_FIRE_TIME);

            CREATE INDEX IF NOT EXISTS idx_qrtz_t_nft_st_misfire
                on QRTZ_TRIGGERS (SCHED_NAME, MISFIRE_INSTR, NEXT_FIRE_TIME, TRIGGER_STATE);

            CREATE INDEX IF NOT EXISTS idx_qrtz_t_nft_st_misfire_grp
                on QRTZ_TRIGGERS (SCHED_NAME, MISFIRE_INSTR, NEXT_FIRE_TIME, TRIGGER_GROUP, TRIGGER_STATE);

            CREATE INDEX IF NOT EXISTS idx_qrtz_t_state
                on QRTZ_TRIGGERS (SCHED_NAME, TRIGGER_STATE);

            CREATE TRIGGER IF NOT EXISTS DELETE_BLOB_TRIGGER DELETE ON QRTZ_TRIGGERS
            BEGIN
            	DELETE FROM QRTZ_BLOB_TRIGGERS WHERE SCHED_NAME=OLD.SCHED_NAME AND TRIGGER_NAME=OLD.TRIGGER_NAME AND TRIGGER_GROUP=OLD.TRIGGER_GROUP;
            END;

            CREATE TRIGGER IF NOT EXISTS DELETE_CRON_TRIGGER DELETE ON QRTZ_TRIGGERS
            BEGIN
            	DELETE FROM QRTZ_CRON_TRIGGERS WHERE SCHED_NAME=OLD.SCHED_NAME AND TRIGGER_NAME=OLD.TRIGGER_NAME AND TRIGGER_GROUP=OLD.TRIGGER_GROUP;
            END;

            CREATE TRIGGER IF NOT EXISTS DELETE_SIMPLE_TRIGGER DELETE ON QRTZ_TRIGGERS
            BEGIN
            	DELETE FROM QRTZ_SIMPLE_TRIGGERS WHERE SCHED_NAME=OLD.SCHED_NAME AND TRIGGER_NAME=OLD.TRIGGER_NAME AND TRIGGER_GROUP=OLD.TRIGGER_GROUP;
            END;

            CREATE TRIGGER IF NOT EXISTS DELETE_SIMPROP_TRIGGER DELETE ON QRTZ_TRIGGERS
            BEGIN
            	DELETE FROM QRTZ_SIMPROP_TRIGGERS WHERE SCHED_NAME=OLD.SCHED_NAME AND TRIGGER_NAME=OLD.TRIGGER_NAME AND TRIGGER_GROUP=OLD.TRIGGER_GROUP;
            END;
            """;
        // One call runs every statement of the script in order; the returned count is not read,
        // since these statements change no rows. The command and then the connection are disposed
        // as the method returns, whether it returns normally or by exception.
        createTablesCommand.ExecuteNonQuery();
    }
}
