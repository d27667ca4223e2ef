-- Tables the apply service writes and the backtester and the export service read.
-- Every row of a strategy is tied to it; applying a spec adds a new strategy each time.
SET client_min_messages = warning;

CREATE TABLE IF NOT EXISTS bbt_strategies (
    id bigint GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
    strategy_key text NOT NULL,
    name text NOT NULL,
    symbol text NOT NULL,
    backtest_start_date date,
    backtest_end_date date,
    apply_mode text,
    enterprise_policy jsonb,
    created_at timestamptz NOT NULL DEFAULT now()
);

CREATE TABLE IF NOT EXISTS bbt_leg_groups (
    id bigint GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
    strategy_id bigint NOT NULL REFERENCES bbt_strategies (id) ON DELETE CASCADE,
    group_key text NOT NULL,
    name text,
    quantity integer,
    early_exit_time text,
    early_exit_ms bigint,
    stop_loss_pct numeric,
    take_profit_pct numeric,
    min_dte_days integer,
    max_dte_days integer
);

CREATE TABLE IF NOT EXISTS bbt_legs (
    id bigint GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
    strategy_id bigint NOT NULL REFERENCES bbt_strategies (id) ON DELETE CASCADE,
    leg_group_id bigint REFERENCES bbt_leg_groups (id) ON DELETE CASCADE,
    leg_key text NOT NULL,
    name text,
    execution_type text,
    option_type text,
    quantity integer,
    criterion_name text,
    criterion_value1 numeric,
    criterion_value2 numeric,
    depends_on_leg_key text
);

CREATE TABLE IF NOT EXISTS bbt_indicators (
    id bigint GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
    strategy_id bigint NOT NULL REFERENCES bbt_strategies (id) ON DELETE CASCADE,
    indicator_key text NOT NULL,
    name text,
    kind text NOT NULL,
    data_source text,
    accuracy_ms integer,
    expect_series text,
    dsl_json jsonb
);

-- trigger_json is what BBT_UniversalTriggerJsonBuilder builds (the backtester reads it);
-- spec_json is the spec's own trigger, from which the export rebuilds it.
CREATE TABLE IF NOT EXISTS bbt_triggers (
    id bigint GENERATED ALWAYS AS IDENTITY PRIMARY KEY,
    strategy_id bigint NOT NULL REFERENCES bbt_strategies (id) ON DELETE CASCADE,
    indicator_id bigint REFERENCES bbt_indicators (id) ON DELETE CASCADE,
    dependent_indicator_id bigint REFERENCES bbt_indicators (id) ON DELETE CASCADE,
    trigger_key text NOT NULL,
    name text,
    trigger_type text NOT NULL,
    fire_type integer,
    trigger_json text NOT NULL,
    spec_json jsonb NOT NULL
);
